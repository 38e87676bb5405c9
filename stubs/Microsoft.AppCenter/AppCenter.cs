// Stand-in for the Microsoft.AppCenter library (Analytics and Crashes): the analytics service,
// which prints what it would send while it is enabled. Both start disabled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        static volatile bool enabled;

        public static Task SetEnabledAsync(bool enabled)
        {
            Analytics.enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!enabled)
                return;
            var details = properties == null || properties.Count == 0
                ? ""
                : " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            // Only prints; App Center's Analytics uploads the event.
            Console.WriteLine($"analytics: event {name}{details}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        static volatile bool enabled;

        public static Task SetEnabledAsync(bool enabled)
        {
            Crashes.enabled = enabled;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Properties are ignored; App Center attaches them to the report.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (enabled)
            {
                Console.WriteLine($"analytics: error {exception.GetType().FullName}: {exception.Message}");
            }
        }
    }
}
