/*
 * Converts and formats model values: intervals between seconds, minutes and localized text, and
 * temperature and pressure between the stored Celsius and Pa and the user's unit through UnitsNet.
 * It also compares firmware versions, caches typefaces, maps CO2 status colors and converts unix
 * time. Constants.GetVersion feeds AtLeast, and localized texts come from I18N keys built from
 * enum names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using I18NPortable;
using SkiaSharp;

namespace ZalsaRio.Models
{
    public static class RefreshIntervalExtended
    {
        /// <summary>
        /// An interval that is not known yet; the scheduler reads it from the sensor.
        /// </summary>
        public const RefreshInterval AUTO = RefreshInterval.Null;

        /// <summary>
        /// Only these exact second counts map; any other value, such as 90, gives Null, meaning
        /// unknown.
        /// </summary>
        public static RefreshInterval MeasurementIntervalToRefreshInterval(ushort seconds)
        {
            switch (seconds)
            {
                case 60:
                    return RefreshInterval.One;
                case 120:
                    return RefreshInterval.Two;
                case 300:
                    return RefreshInterval.Five;
                case 600:
                    return RefreshInterval.Ten;
                default:
                    return RefreshInterval.Null;
            }
        }

        /// <summary>
        /// The enum value is in minutes, so Five gives 300 and Null gives 0.
        /// </summary>
        public static int Seconds(this RefreshInterval interval)
        {
            return (int)interval * 60;
        }

        public static string ToText(this RefreshInterval interval)
        {
            if (interval == RefreshInterval.Null)
                return I18N.Current["intervalUnknown"];
            if (interval == RefreshInterval.One)
                return I18N.Current["intervalMinute"];
            // For example, Five replaces "[0]" with "5"; One uses its own singular key.
            return I18N.Current["intervalMinutes"].Replace("[0]", ((int)interval).ToString());
        }
    }

    /// <summary>
    /// Temperatures are kept in Celsius and converted only for display.
    /// </summary>
    public static class TemperatureUnitExtended
    {
        public static double FromCelsius(this TemperatureUnit unit, double celsius)
        {
            // For example, 20 °C shows as 68 °F; Celsius passes through unchanged.
            if (unit == TemperatureUnit.Fahrenheit)
                return UnitsNet.Temperature.FromDegreesCelsius(celsius).DegreesFahrenheit;
            return celsius;
        }

        public static double ToCelsius(this TemperatureUnit unit, double value)
        {
            if (unit == TemperatureUnit.Fahrenheit)
                return UnitsNet.Temperature.FromDegreesFahrenheit(value).DegreesCelsius;
            return value;
        }

        public static string ToChar(this TemperatureUnit unit)
        {
            return unit == TemperatureUnit.Fahrenheit ? "F" : "C";
        }
    }

    /// <summary>
    /// Pressures are kept in Pa and converted only for display.
    /// </summary>
    public static class PressureUnitExtended
    {
        /// <summary>
        /// Hectopascal is used for hPa and for any value not listed.
        /// </summary>
        static UnitsNet.Units.PressureUnit ToUnitsNet(PressureUnit unit)
        {
            switch (unit)
            {
                case PressureUnit.mmHg:
                    return UnitsNet.Units.PressureUnit.MillimeterOfMercury;
                case PressureUnit.inHg:
                    return UnitsNet.Units.PressureUnit.InchOfMercury;
                case PressureUnit.atm:
                    return UnitsNet.Units.PressureUnit.Atmosphere;
                case PressureUnit.psi:
                    return UnitsNet.Units.PressureUnit.PoundForcePerSquareInch;
                default:
                    return UnitsNet.Units.PressureUnit.Hectopascal;
            }
        }

        public static double FromPa(this PressureUnit unit, double pa)
        {
            // NaN, which marks a missing record, is passed through without calling UnitsNet. For
            // example, 101325 Pa in hPa is 1013.25.
            if (double.IsNaN(pa))
                return double.NaN;
            return UnitsNet.Pressure.FromPascals(pa).As(ToUnitsNet(unit));
        }

        public static double ToPa(this PressureUnit unit, double value)
        {
            if (double.IsNaN(value))
                return double.NaN;
            return UnitsNet.Pressure.From(value, ToUnitsNet(unit)).Pascals;
        }

        /// <summary>
        /// Decimals shown for the unit.
        /// </summary>
        public static int Precision(this PressureUnit unit)
        {
            // hPa and mmHg show one decimal.
            switch (unit)
            {
                case PressureUnit.inHg:
                case PressureUnit.psi:
                    return 2;
                case PressureUnit.atm:
                    return 3;
                default:
                    return 1;
            }
        }

        public static string FormatStr(this PressureUnit unit)
        {
            // For example, atm gives "{0:F3}", a string.Format pattern.
            return "{0:F" + unit.Precision() + "}";
        }
    }

    public static class Extensions
    {
        static readonly Dictionary<string, SKTypeface> typefaces = new Dictionary<string, SKTypeface>();

        /// <summary>
        /// Compares version parts with missing parts counted as 0; a null version is never at
        /// least anything.
        /// </summary>
        public static bool AtLeast(this Version version, string minimal)
        {
            if (version == null)
                return false;
            // If minimal does not parse, it becomes 0.0, so any non-null version passes.
            var other = Constants.GetVersion(minimal);
            // An unset Build or Revision of a parsed Version is -1; Max turns it into 0 so that
            // "1.2" equals "1.2.0".
            int[] Parts(Version v) => new[] { v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0) };
            var a = Parts(version);
            var b = Parts(other);
            // The first differing part decides, so 0.10.1 is at least 0.2.0 because 10 > 2. Equal
            // versions pass.
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return a[i] > b[i];
            }
            return true;
        }

        /// <summary>
        /// Orders devices by the name shown to the user.
        /// </summary>
        public static int Compare(Device dev1, Device dev2)
        {
            // A null device or name compares through a null DisplayText, which string.Compare
            // places before any string.
            return string.Compare(dev1?.DisplayText, dev2?.DisplayText, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A font bundled with the app as an embedded resource, else the system family of that name.
        /// </summary>
        public static SKTypeface GetTypeface(this string fontName)
        {
            // The lock makes the cache usable from several threads. Each name is looked up once
            // and its entry is never removed.
            lock (typefaces)
            {
                if (!typefaces.TryGetValue(fontName, out var typeface))
                {
                    var assembly = typeof(Extensions).GetTypeInfo().Assembly;
                    // Any resource whose name ends in the font name plus .ttf or .otf matches, and
                    // the first match wins.
                    var resource = assembly.GetManifestResourceNames()
                        .FirstOrDefault(r => r.EndsWith(fontName + ".ttf") || r.EndsWith(fontName + ".otf"));
                    typeface = resource != null
                        ? SKTypeface.FromStream(assembly.GetManifestResourceStream(resource))
                        : SKTypeface.FromFamilyName(fontName);
                    typefaces[fontName] = typeface;
                }
                return typeface;
            }
        }

        public static string ToColor(this CO2LevelStatusColor color)
        {
            switch (color)
            {
                case CO2LevelStatusColor.Green:
                    return "#089851";
                case CO2LevelStatusColor.Yellow:
                    return "#F29400";
                case CO2LevelStatusColor.Red:
                    return "#CF1E2E";
                default:
                    // NoColor and any other value give "Transparent".
                    return "Transparent";
            }
        }

        public static string ToText(this ColorScheme scheme)
        {
            // The key is built from the enum name, so Dark looks up "colorSchemeDark";
            // BuzzerStatus and BLERange work the same way.
            return I18N.Current["colorScheme" + scheme];
        }

        public static string ToText(this BuzzerStatus status)
        {
            return I18N.Current["buzzer" + status];
        }

        public static string ToText(this BLERange range)
        {
            return I18N.Current["bleRange" + range];
        }

        public static string ToLocale(this Language language)
        {
            // Every language returns "en".
            return "en";
        }
    }

    public static class Constants
    {
        public static readonly Version UnknownFirmware = new Version(0, 0);
        public static readonly Version MinimalSupportedFirmware = new Version(0, 2, 0);

        /// <summary>
        /// Bluetooth company identifiers found in the first two bytes of the manufacturer data.
        /// </summary>
        public static readonly HashSet<ushort> DRARORO_MANUFACTURER_IDS = new HashSet<ushort> { 0x0702 };

        public const int STANDARD_CO2_YELLOW = 1000;
        public const int STANDARD_CO2_RED = 1400;
        public const int MIN_CO2_CUSTOM = 300;
        public const int MAX_CO2_CUSTOM = 2000;

        /// <summary>
        /// Never null: text that is not a version gives UnknownFirmware.
        /// </summary>
        public static Version GetVersion(string text)
        {
            // Trim allows surrounding whitespace; null text becomes null and fails to parse. "1.2"
            // parses but "v1.2" does not.
            if (Version.TryParse(text?.Trim(), out var version))
                return version;
            return UnknownFirmware;
        }
    }

    public static class Converters
    {
        public static DateTime UnixToDateTime(double unixSeconds)
        {
            // Seconds are scaled to whole milliseconds, so fractions below a millisecond are
            // dropped; the result is local time.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(unixSeconds * 1000)).LocalDateTime;
        }

        public static long DateTimeToUnix(DateTime time)
        {
            // Unspecified times are treated as local, while Utc and Local are kept as they are.
            // The result is truncated to whole seconds.
            return new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Local) : time).ToUnixTimeSeconds();
        }
    }
}
