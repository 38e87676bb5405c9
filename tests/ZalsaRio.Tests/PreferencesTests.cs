/*
 * Checks that display units, full screen, analytics consent and every preference survive the
 * settings file and app restarts, using the test host and one served sensor. The UI tests change a
 * setting on a page, render the dashboard, then call `TestApp.Restart` and check again.
 * `Preferences` saving and loading is checked directly after its caches are cleared, and the unit
 * conversions and converters are checked on fixed numbers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ExampleHost;
using Xunit;
using ZalsaRio.Database;
using ZalsaRio.Models;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    /// <summary>
    /// Full screen, global settings, logging by consent, and the unit conversions and
    /// preferences they rest on.
    /// </summary>
    public class PreferencesTests
    {
        /// <summary>
        /// Device key and name are "S1" here, and the dashboard shows the DisplayName "Office".
        /// </summary>
        const string Settings = "{\"Devices\":{\"S1\":{\"Name\":\"S1\",\"DisplayName\":\"Office\",\"SerialNumber\":\"SN-1A2B\","
            + "\"HardwareVersion\":\"5\",\"FirmwareVersion\":\"0.4.1\",\"DeviceId\":\"00000000-0000-0000-0000-00000001a2b0\"}}}";

        // One sensor serving its status and current measurements: 21.5 °C, 101320 Pa.
        const string Sensors = "{\"sensors\":[{\"name\":\"S1\",\"uuid\":\"00000000-0000-0000-0000-00000001a2b0\",\"rssi\":-60,"
            + "\"manufacturerData\":\"0207000104000005\",\"read\":{"
            + "\"f0cd1401-95da-4f4b-9ac8-aa55d312af0c\":[\"00630100e8037805\"],"
            + "\"f0cd1503-95da-4f4b-9ac8-aa55d312af0c\":[\"2c03ae0194272d57013c000a00\"]}}]}";

        [Fact]
        public void Fahrenheit_and_inHg_chosen_in_settings_show_on_the_tile_at_once_and_after_a_restart()
        {
            TestApp.Start(Sensors, Settings);
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("21.5 °C")));

            Host.Run("tap Settings");
            Host.Run("tap Fahrenheit");
            Host.Run("tap inHg");
            Host.Run("tap About");
            Assert.Contains("Version 1.0.0", Host.Render());
            Host.Run("back");
            Host.Run("tap Close");
            var tile = Host.Render();
            // 21.5 × 9/5 + 32 = 70.7 °F, and 101320 Pa ÷ about 3386.4 Pa per inHg ≈ 29.92 inHg.
            Assert.Contains("70.7 °F", tile);
            Assert.Contains("29.92 inHg", tile);

            // After a restart with no sensors there are no readings, so only the unit labels show
            // that the choices were saved.
            TestApp.Restart(); // without sensors: the tile shows the units only
            tile = Host.Render();
            Assert.Contains("°F", tile);
            Assert.Contains("inHg", tile);
        }

        [Fact]
        public void Full_screen_reopens_after_a_restart_until_closed()
        {
            TestApp.Start(null, Settings);
            Host.Run("tap Full screen");
            Assert.IsType<FullScreenPage>(Host.CurrentPage);

            TestApp.Restart();
            Assert.True(TestApp.WaitFor(() => Host.CurrentPage is FullScreenPage, 5));
            Host.Run("tap Close");
            Assert.IsType<DashboardPage>(Host.CurrentPage);

            TestApp.Restart();
            // The test waits a second before asserting, so a late reopen of full screen would
            // still be caught.
            Host.Run("wait 1");
            Assert.IsType<DashboardPage>(Host.CurrentPage);
        }

        [Fact]
        public void Page_opens_reach_the_analytics_service_only_while_debugging_info_is_allowed()
        {
            TestApp.Start(null, Settings);
            var console = Console.Out;
            var output = new StringWriter();
            // The console is wrapped in a synchronized writer because analytics lines may be
            // written from other threads while the host runs.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Host.Run("tap Settings");
                Assert.DoesNotContain("analytics:", output.ToString());
                Host.Run("tap Send debugging info");
                Host.Run("back");
                Host.Run("tap Settings");
                // Analytics output starts only after consent is given, and it is written
                // asynchronously, hence the polling.
                Assert.True(TestApp.WaitFor(() => output.ToString().Contains("analytics: event PageOpen message=Preferences"), 5));

                Host.Run("toggle Send debugging info");
                Host.Run("back");
                // Counts only lines starting "analytics:", so other console output does not affect
                // the before-and-after comparison.
                var before = output.ToString().Split('\n').Count(l => l.StartsWith("analytics:"));
                Host.Run("tap Settings");
                Host.Run("tap About");
                Host.Run("wait 0.5");
                Assert.Equal(before, output.ToString().Split('\n').Count(l => l.StartsWith("analytics:")));
                // The persisted consent is checked under the stored key exactly as it is spelled.
                Assert.Contains("\"DebugginInfoSend\":2", File.ReadAllText(TestApp.SettingsPath));
            }
            finally
            {
                // The console is restored in `finally`, so later tests do not write into this
                // buffer.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Every_preference_is_saved_and_loaded_again()
        {
            TestApp.Start(null);
            var preferences = new Preferences();
            preferences.Load();
            preferences.Temperature = TemperatureUnit.Fahrenheit;
            preferences.Pressure = PressureUnit.psi;
            preferences.ColorScheme = ColorScheme.Dark;
            preferences.KeepScreenOn = true;
            preferences.FullScreenSerial = "SN-9";
            preferences.DebuggingInfoSend = DebuggingInfoSendStatus.ForbidSend;

            // Both settings caches are cleared, so `loaded` has to read from storage rather than
            // from the values held in memory.
            DatabaseSync.SettingsCache = null;
            DatabaseSync.SettingsPublicCache = null;
            var loaded = new Preferences();
            loaded.Load();
            Assert.Equal(
                (TemperatureUnit.Fahrenheit, PressureUnit.psi, ColorScheme.Dark, true, "SN-9", DebuggingInfoSendStatus.ForbidSend),
                (loaded.Temperature, loaded.Pressure, loaded.ColorScheme, loaded.KeepScreenOn, loaded.FullScreenSerial, loaded.DebuggingInfoSend));
        }

        [Fact]
        public async System.Threading.Tasks.Task A_context_refused_for_a_missing_name_frees_the_database_and_equal_settings_hash_alike()
        {
            Assert.Throws<Exception>(() => new DatabaseContext(null));
            // Opening a new context must finish within 5 s after the refused one, so the test
            // fails on timeout if the failed constructor kept the database.
            await System.Threading.Tasks.Task.Run(() => { using (new DatabaseContext()) { } }).WaitAsync(TimeSpan.FromSeconds(5));

            Settings a = new Settings(), b = new Settings();
            a.Devices["S1"] = new Database.Device { Name = "S1" };
            b.Devices["S1"] = new Database.Device { Name = "S1" };
            // Separate `Settings` instances with equal device entries must be equal and give the
            // same hash.
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
        }

        [Fact]
        public void Temperatures_convert_between_celsius_and_fahrenheit()
        {
            // Here 21.5 × 1.8 + 32 = 70.7, and −40 is the same on both scales, which checks the
            // offset in the reverse direction.
            Assert.Equal(70.7, TemperatureUnit.Fahrenheit.FromCelsius(21.5), 6);
            Assert.Equal(-40, TemperatureUnitExtended.ToCelsius(TemperatureUnit.Fahrenheit, -40), 6);
            Assert.Equal(21.5, TemperatureUnit.Celsius.FromCelsius(21.5));
            Assert.Equal(("F", "C"), (TemperatureUnit.Fahrenheit.ToChar(), TemperatureUnit.Celsius.ToChar()));
        }

        [Theory]
        [InlineData(PressureUnit.hPa, 1013.25, "{0:F1}")]
        [InlineData(PressureUnit.mmHg, 760.0, "{0:F1}")]
        [InlineData(PressureUnit.inHg, 29.92, "{0:F2}")]
        [InlineData(PressureUnit.atm, 1.0, "{0:F3}")]
        [InlineData(PressureUnit.psi, 14.70, "{0:F2}")]
        public void Pressures_convert_from_and_to_pascals(PressureUnit unit, double standardAtmosphere, string format)
        {
            // 101325 Pa is one standard atmosphere, so each unit has a known value. The tolerance
            // is 2 decimal places, and the round trip back to pascals must hold to 6.
            Assert.Equal(standardAtmosphere, unit.FromPa(101325), 2);
            Assert.Equal(101325, unit.ToPa(unit.FromPa(101325)), 6);
            Assert.Equal(format, unit.FormatStr());
            // NaN, which marks a missing reading, must pass through the conversion unchanged.
            Assert.True(double.IsNaN(unit.FromPa(double.NaN)));
        }

        [Fact]
        public void Dashboard_converters_show_readings_in_the_chosen_units()
        {
            // The invariant culture fixes the decimal point as '.', which the expected strings
            // rely on.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var temperature = new TemperatureMeasurement();
            var pressure = new PressureMeasurement();
            Assert.Equal("70.7", temperature.Convert(new object[] { 21.5f, TemperatureUnit.Fahrenheit }, null, null, null));
            // A NaN reading renders as an empty string, not as "NaN".
            Assert.Equal("", temperature.Convert(new object[] { float.NaN, TemperatureUnit.Celsius }, null, null, null));
            Assert.Equal("29.92", pressure.Convert(new object[] { 101320f, PressureUnit.inHg }, null, null, null));
            Assert.Equal("1013.2", pressure.Convert(new object[] { 101320f, PressureUnit.hPa }, null, null, null));
            Assert.Equal("", pressure.Convert(new object[] { float.NaN, PressureUnit.hPa }, null, null, null));
        }

        [Fact]
        public void The_debugging_info_switch_shows_and_sets_the_consent()
        {
            var converter = new AppCenterAllowed();
            // Unknown consent shows the switch as off, and turning the switch off stores
            // ForbidSend rather than Unknown.
            Assert.Equal(false, converter.Convert(DebuggingInfoSendStatus.Unknown, null, null, null));
            Assert.Equal(true, converter.Convert(DebuggingInfoSendStatus.AllowSend, null, null, null));
            Assert.Equal(DebuggingInfoSendStatus.AllowSend, converter.ConvertBack(true, null, null, null));
            Assert.Equal(DebuggingInfoSendStatus.ForbidSend, converter.ConvertBack(false, null, null, null));
        }
    }
}
