namespace MassTransit
{
    public class MassTransitDashboardOptions
    {
        public string BasePath { get; set; } = "masstransit";

        public bool RequireAuthorization { get; set; } = false;

        public string? AuthorizationPolicy { get; set; }

        public string? ManagementAuthorizationPolicy { get; set; }

        /// Telemetry pipeline configuration.
        public DashboardTelemetryOptions Telemetry { get; set; } = new();

        /// Sliding-window metrics configuration.
        public DashboardMetricsOptions Metrics { get; set; } = new();

        /// Topology flow graph configuration.
        public DashboardFlowOptions Flow { get; set; } = new();

        /// <summary>
        /// Gives BasePath exactly one leading slash and no trailing slash, so " /masstransit/ " and
        /// "masstransit" both become "/masstransit".
        /// </summary>
        internal string GetFormattedBasePath()
        {
            string trimmedPath = BasePath.Trim();

            // If it's just a slash (root), return it immediately
            if (trimmedPath == "/")
            {
                return "/";
            }

            // Trim all slashes first, then add exactly one leading slash back
            return "/" + trimmedPath.Trim('/');
        }

        /// <summary>
        /// Route patterns take no leading slash, so the root "/" becomes an empty pattern.
        /// </summary>
        internal string GetRoutePattern()
        {
            return GetFormattedBasePath().TrimStart('/');
        }
    }
}
