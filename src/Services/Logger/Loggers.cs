/*
 * Provides two log sinks behind one interface. LoggerDebugConsole writes events and errors to the
 * debug output. LoggerAppCenter turns the App Center Analytics and Crashes services on or off and
 * forwards entries to them. Callers wrap an exception in LoggerError, or build a LoggerEvent from
 * a type plus string properties, given either as one message or as a dictionary. LoggerMessage
 * turns firmware upgrade details into a FirmwareUpgrade event, so every sink receives the same two
 * object kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace ZalsaRio.Services.Logger
{
    public interface ILogger
    {
        Task Enable();
        Task Disable();
        void LogError(LoggerError loggerError);
        void LogEvent(LoggerEvent loggerEvent);
    }

    /// <summary>
    /// Holds the exception as given; the constructor does not check it for null.
    /// </summary>
    public class LoggerError
    {
        public Exception Exception { get; }

        public LoggerError(Exception exception)
        {
            Exception = exception;
        }
    }

    public class LoggerEvent
    {
        public LoggerEventType Type { get; }
        public Dictionary<string, string> Properties { get; }

        /// <summary>
        /// A plain message becomes a one-entry dictionary under the key "message"; a null message
        /// is kept as a null value, not dropped.
        /// </summary>
        public LoggerEvent(LoggerEventType type, string message)
            : this(type, new Dictionary<string, string> { { "message", message } })
        {
        }

        public LoggerEvent(LoggerEventType type, Dictionary<string, string> properties)
        {
            Type = type;
            // A null dictionary is replaced by an empty one, so ToString and the sinks always have
            // a dictionary to read.
            Properties = properties ?? new Dictionary<string, string>();
        }

        public override string ToString()
        {
            // Example: type FirmwareUpgrade with DeviceName=A and Hardware=B gives
            // "FirmwareUpgrade DeviceName=A, Hardware=B"; with no properties the text is the type
            // name and a trailing space.
            return $"{Type} {string.Join(", ", Properties.Select(p => $"{p.Key}={p.Value}"))}";
        }
    }

    /// <summary>
    /// Firmware upgrade details; only the fields that were set go into the event.
    /// </summary>
    public class LoggerMessage
    {
        public string DeviceName { get; set; }
        public string Hardware { get; set; }
        public string Bootloader { get; set; }
        public string UpgradeInfo { get; set; }
        public string Reference { get; set; }

        public LoggerEvent GetEvent()
        {
            var properties = new Dictionary<string, string>();
            // Only null values are skipped; an empty string is still added as a property.
            void AddIfSet(string key, string value)
            {
                if (value != null)
                    properties[key] = value;
            }
            AddIfSet(nameof(DeviceName), DeviceName);
            AddIfSet(nameof(Hardware), Hardware);
            AddIfSet(nameof(Bootloader), Bootloader);
            AddIfSet(nameof(UpgradeInfo), UpgradeInfo);
            AddIfSet(nameof(Reference), Reference);
            // Example: with only DeviceName and Reference set, the event carries exactly those two
            // entries, keyed by the property names.
            return new LoggerEvent(LoggerEventType.FirmwareUpgrade, properties);
        }
    }

    public class LoggerDebugConsole : ILogger
    {
        /// <summary>
        /// The debug output has nothing to switch, so both calls complete at once.
        /// </summary>
        public Task Enable() => Task.CompletedTask;

        public Task Disable() => Task.CompletedTask;

        public void LogError(LoggerError loggerError)
        {
            System.Diagnostics.Debug.WriteLine($"Error: {loggerError.Exception}");
        }

        public void LogEvent(LoggerEvent loggerEvent)
        {
            System.Diagnostics.Debug.WriteLine($"Event: {loggerEvent}");
        }
    }

    /// <summary>
    /// Hands events and errors to the analytics service, which sends them only while enabled.
    /// </summary>
    public class LoggerAppCenter : ILogger
    {
        public async Task Enable()
        {
            // Analytics is enabled first, then crash reporting; Disable follows the same order.
            await Analytics.SetEnabledAsync(true);
            await Crashes.SetEnabledAsync(true);
        }

        public async Task Disable()
        {
            await Analytics.SetEnabledAsync(false);
            await Crashes.SetEnabledAsync(false);
        }

        public void LogError(LoggerError loggerError)
        {
            Crashes.TrackError(loggerError.Exception);
        }

        public void LogEvent(LoggerEvent loggerEvent)
        {
            // The event name is the enum member's name, such as FirmwareUpgrade, and the
            // properties are passed on unchanged.
            Analytics.TrackEvent(loggerEvent.Type.ToString(), loggerEvent.Properties);
        }
    }
}
