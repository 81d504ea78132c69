/*
 * Decides whether a license covers the running library and reports how close it is to expiry.
 * Validate first compares the build date, read from a metadata attribute on the assembly that
 * holds MassTransitBus, with the license's expiry date. If that fails, it falls back to a trial
 * window checked against the supplied current time. A pass goes through CreateValidResult, which
 * logs at a severity set by the remaining time, while a failure returns an invalid result whose
 * message is built from the same dates.
 */
#nullable enable
namespace MassTransit.Licensing
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Logging;


    public static class LiV
    {
        const string DateFormat = "yyyy-MM-ddTHH:mm:ss:fffZ";
        const string MultiLineDescription = "MassTransit License (Multi-Line)";
        const string SingleLineDescription = "MassTransit License (Single-Line)";

        static readonly TimeSpan ExpiringSoonThreshold = TimeSpan.FromDays(30);

        public static LvResult Validate(LicenseInfo licenseInfo, DateTime now, DateTime? buildDate = default)
        {
            if (licenseInfo == null)
                throw new ArgumentNullException(nameof(licenseInfo));

            // If no build date is passed and the attribute is missing, buildDate stays null, and
            // IsVersionValid then accepts the license.
            buildDate ??= GetBuildDateTime(typeof(MassTransitBus).Assembly)?.Date;

            // The version check runs before the trial check, so a license whose expiry covers the
            // build date is reported as non-trial even when a trial window is also present.
            if (IsVersionValid(buildDate, licenseInfo.Expires))
                return CreateValidResult(licenseInfo, licenseInfo.Expires, isTrial: false, now);

            if (IsTrialValid(licenseInfo.Trial, now))
                return CreateValidResult(licenseInfo, licenseInfo.Trial!.Ends!.Value, isTrial: true, now);

            return LvResult.Invalid(CreateFailureMessage(licenseInfo, now));
        }

        public static DateTime? GetBuildDateTime(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            var attribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(x => x.Key == "_bts");

            // A missing attribute or value yields null, but a value that doesn't match DateFormat
            // exactly makes ParseExact throw a FormatException.
            return attribute?.Value == null
                ? null
                : DateTime.ParseExact(attribute.Value, DateFormat, CultureInfo.InvariantCulture);
        }

        static bool IsVersionValid(DateTime? buildDate, DateTime expires)
        {
            // Both sides are compared as calendar days, so a build made on the expiry day itself
            // still passes.
            return buildDate == null || buildDate.Value.Date <= expires.Date;
        }

        static bool IsTrialValid(LicenseTrial? trial, DateTime now)
        {
            if (trial?.Starts == null || trial.Ends == null)
                return false;

            DateTime starts = trial.Starts.Value;
            DateTime ends = trial.Ends.Value;

            // A window whose end falls before its start is rejected outright; otherwise both ends
            // are inclusive at day granularity.
            if (ends.Date < starts.Date)
                return false;

            DateTime today = now.Date;
            return today >= starts.Date && today <= ends.Date;
        }

        static string CreateFailureMessage(LicenseInfo licenseInfo, DateTime now)
        {
            string asOfText = $"is not valid for MassTransit versions released after {licenseInfo.Expires.Date:D}";

            // These conditions mirror IsTrialValid, so the message says which trial condition
            // failed.
            if (licenseInfo.Trial?.Starts == null || licenseInfo.Trial.Ends == null)
                return asOfText;

            if (licenseInfo.Trial.Ends.Value.Date < licenseInfo.Trial.Starts.Value.Date)
                return $"{asOfText}, and trial window is invalid";

            return $"{asOfText}, and trial is not valid on {now.Date:D} (trial window: {licenseInfo.Trial.Starts.Value.Date:D} - {licenseInfo.Trial.Ends.Value.Date:D})";
        }

        static LvResult CreateValidResult(LicenseInfo licenseInfo, DateTime expires, bool isTrial, DateTime now)
        {
            // The full time of day is used here, not dates. A license whose expiry lies 29.5 days
            // ahead counts as expiring and logs "in 29 days", because the cast truncates. On the
            // version path, expires may already be past now, so the result can be valid yet
            // flagged expired.
            TimeSpan untilExpiration = expires - now;
            bool isExpired = untilExpiration < TimeSpan.Zero;
            bool isExpiring = untilExpiration >= TimeSpan.Zero && untilExpiration < ExpiringSoonThreshold;

            string licenseType = isTrial ? "Trial" : "Licensed";
            var lineType = GetLineType(licenseInfo);
            if (lineType != null)
                licenseType = $"{licenseType} ({lineType})";

            if (isExpired)
                LogContext.Error?.Log("{LicenseType} to {Customer} - Expired on {Expires}", licenseType, licenseInfo.Customer?.Name, expires.ToString("D"));
            else if (isExpiring)
                LogContext.Warning?.Log("{LicenseType} to {Customer} - Expires on {Expires} (in {Days} days)", licenseType, licenseInfo.Customer?.Name, expires.ToString("D"),
                    (int)untilExpiration.TotalDays);
            else
                LogContext.Info?.Log("{LicenseType} to {Customer} - Expires on {Expires}", licenseType, licenseInfo.Customer?.Name, expires.ToString("D"));

            return new LvResult(true, isTrial, expires, isExpired, isExpiring, null);
        }

        /// <summary>
        /// Returns the line kind of the first product in enumeration order whose description
        /// matches either constant, ignoring case, or null if none matches.
        /// </summary>
        static string? GetLineType(LicenseInfo licenseInfo)
        {
            if (licenseInfo.Products == null || licenseInfo.Products.Count == 0)
                return null;

            foreach (var product in licenseInfo.Products.Values)
            {
                var description = product.Description;
                if (string.Equals(description, MultiLineDescription, StringComparison.OrdinalIgnoreCase))
                    return "Multi-Line";

                if (string.Equals(description, SingleLineDescription, StringComparison.OrdinalIgnoreCase))
                    return "Single-Line";
            }

            return null;
        }


        /// <summary>
        /// Invalid leaves Expires at default(DateTime) and every flag false, so the other fields
        /// mean something only when IsValid is true.
        /// </summary>
        public readonly struct LvResult
        {
            public LvResult(bool isValid, bool isTrial, DateTime expires, bool isExpired, bool isExpiring, string? failureMessage)
            {
                IsValid = isValid;
                IsTrial = isTrial;
                Expires = expires;
                IsExpired = isExpired;
                IsExpiring = isExpiring;
                FailureMessage = failureMessage;
            }

            public bool IsValid { get; }
            public bool IsTrial { get; }
            public DateTime Expires { get; }
            public bool IsExpired { get; }
            public bool IsExpiring { get; }
            public string? FailureMessage { get; }

            public static LvResult Invalid(string? failureMessage)
            {
                return new LvResult(false, false, default, false, false, failureMessage);
            }
        }
    }
}
