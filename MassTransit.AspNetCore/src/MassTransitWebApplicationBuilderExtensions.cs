/*
 * Registers the dashboard and bus outbox in a dependency injection container.
 * AddMassTransitDashboard binds its options, adds scoped queue and job services and singleton
 * metrics, flow, graph and health services, and exposes one telemetry channel both as itself and
 * as the sink, alongside a hosted processor. AddMassTransitBusOutbox only binds its options.
 */
using System;
using MassTransit.AspNetCore.Services;
using MassTransit.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MassTransit
{
    /// Extension methods for <see cref="T:Microsoft.Extensions.DependencyInjection.IServiceCollection" /> that allow for the configuration and registration of MassTransit services.
    public static class MassTransitWebApplicationBuilderExtensions
    {
        /// Add MassTransit Dashboard to the service collection.
        public static IServiceCollection AddMassTransitDashboard(this IServiceCollection services, Action<MassTransitDashboardOptions>? configure = null)
        {
            var optionsBuilder = services.AddOptions<MassTransitDashboardOptions>();

            // With no delegate the options keep their property defaults.
            if (configure is not null)
            {
                optionsBuilder.Configure(configure);
            }

            services.AddScoped<IQueueService, MassTransitQueueService>();
            services.AddScoped<IJobsService, MassTransitJobsService>();
            services.AddSingleton<IMetricsService, MetricsService>();
            services.AddSingleton<IFlowService, FlowService>();
            services.AddSingleton<IStateMachineGraphService, StateMachineGraphService>();
            services.AddSingleton<IHealthService, HealthService>();
            services.AddSingleton<DashboardTelemetryChannel>();
            // The factory returns the DashboardTelemetryChannel singleton from the line above, so
            // code asking for either type shares one channel instead of getting two.
            services.AddSingleton<IDashboardTelemetrySink>(provider => provider.GetRequiredService<DashboardTelemetryChannel>());
            // TryAddEnumerable skips this hosted service if the same implementation is already
            // registered, so a repeated call does not start a second processor.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, DashboardTelemetryProcessor>());
            services.AddSingleton<IEndpointMetricsObserverFactory, MetricsObserverFactory>();

            return services;
        }

        /// Add MassTransit BusOutbox to the service collection.
        public static IServiceCollection AddMassTransitBusOutbox(this IServiceCollection services, Action<BusOutboxOptions>? configure = null)
        {
            var optionsBuilder = services.AddOptions<BusOutboxOptions>();

            if (configure is not null)
            {
                optionsBuilder.Configure(configure);
            }

            return services;
        }
    }
}
