/*
 * Drives the app through the test host against a fake Bluetooth adapter and a saved settings
 * document, then checks the rendered dashboard and the device models. The first three tests start
 * the app with `TestApp.Start` and poll with `TestApp.WaitFor`, because readings and adapter
 * changes arrive asynchronously. The theories call the decoders directly on hex bytes and compare
 * one formatted string per row. `Device` is built from `Preferences.Current`, so the suite assumes
 * the preferences are already set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExampleHost;
using Plugin.BluetoothLE;
using Xunit;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    /// <summary>
    /// Start with the saved sensors, live readings on the tiles, Bluetooth / location off,
    /// and the decoding rules the readings rest on.
    /// </summary>
    public class DashboardTests
    {
        /// <summary>
        /// Format template for one saved device. `{0}` is the sensor id, used in the name and
        /// serial, and `{1}` is the display name. Literal JSON braces are doubled so that
        /// `string.Format` leaves them in.
        /// </summary>
        const string Saved = "{{\"Name\":\"CO2 Sensor {0}\",\"DisplayName\":\"{1}\",\"SerialNumber\":\"SN-{0}\",\"HardwareVersion\":\"5\",\"FirmwareVersion\":\"0.4.1\"}}";

        /// <summary>
        /// Builds the settings JSON with one `Devices` entry per tuple, keyed by the device name.
        /// For ("1A2B", "Living room") the entry is "CO2 Sensor 1A2B" with DisplayName "Living
        /// room".
        /// </summary>
        static string Settings(params (string id, string display)[] sensors) =>
            "{\"Devices\":{" + string.Join(",", sensors.Select(s => $"\"CO2 Sensor {s.id}\":" + string.Format(Saved, s.id, s.display))) + "}}";

        // One sensor serving a status, interval, calibration date, measurement time and the
        // current measurements (CO2 2c03 = 812 ppm, temperature ae01 = 21.5 °C, green flag).
        const string Sensor1A2B = @"{""sensors"":[{""name"":""CO2 Sensor 1A2B"",""uuid"":""00000000-0000-0000-0000-00000001a2b0"",
            ""manufacturerData"":""0207000104000005"",""read"":{
            ""f0cd1401-95da-4f4b-9ac8-aa55d312af0c"":[""00630100e8037805""],""f0cd2002-95da-4f4b-9ac8-aa55d312af0c"":[""3c00""],
            ""f0cd1502-95da-4f4b-9ac8-aa55d312af0c"":[""8085746700000000""],""f0cd2004-95da-4f4b-9ac8-aa55d312af0c"":[""0a00""],
            ""f0cd1503-95da-4f4b-9ac8-aa55d312af0c"":[""2c03ae0194272d57013c000a00""]}}]}";

        [Fact]
        public void The_dashboard_lists_the_saved_sensor_by_its_display_name()
        {
            // With no sensors served, the dashboard content comes only from the settings document.
            TestApp.Start(null, Settings(("1A2B", "Living room")));

            // Tiles render as "- " followed by the display name, while the device list keeps the
            // advertised name.
            Assert.Contains("- Living room", Host.Render());
            Assert.Equal("CO2 Sensor 1A2B", Assert.Single(DeviceList.Current).Name);
        }

        [Fact]
        public void The_tile_shows_the_served_readings_and_an_absent_sensor_out_of_range()
        {
            // Only 1A2B is served, so the Garage sensor stays saved but never answers.
            TestApp.Start(Sensor1A2B, Settings(("1A2B", "Living room"), ("9Z9Z", "Garage")));
            var served = DeviceList.Current.Single(d => d.DisplayText == "Living room");
            var absent = DeviceList.Current.Single(d => d.DisplayText == "Garage");

            // Readings arrive asynchronously, so the test polls until CO2 reaches 812 before it
            // renders the page.
            Assert.True(TestApp.WaitFor(() => served.Co2 == 812, 40), "no reading reached the tile");
            var page = Host.Render();
            foreach (var text in new[] { "812", "21.5 °C", "45 %", "1013.2 hPa", "87 %" })
                Assert.Contains(text, page);
            // 812 ppm is expected to give the green colour and a Recent state, because the served
            // measurement is younger than its interval.
            Assert.Equal("#089851", served.CO2Color);
            Assert.Equal(MeasurementStateEnum.Recent, served.MeasurementState);
            Assert.Equal(DeviceConnectionStatus.OutOfRange, absent.ConnectionStatus);
            Assert.Equal(MeasurementStateEnum.NotMeasuring, absent.MeasurementState);
            // The page is split at the Garage heading, so the out-of-range text must belong to
            // Garage and not to the Living room tile above it.
            int garage = page.IndexOf("- Garage");
            Assert.DoesNotContain("Sensor out of range", page.Substring(0, garage));
            Assert.Contains("Sensor out of range", page.Substring(garage));
        }

        [Fact]
        public void Bluetooth_off_returns_to_the_dashboard_with_its_banner_and_location_off_shows_its_own()
        {
            // The app starts on the dashboard and then leaves it, so the Bluetooth-off handler has
            // to navigate back.
            TestApp.Start(null);
            Host.Run("tap Settings");
            Assert.IsType<GlobalSettingsView>(Host.CurrentPage);

            // Loading a powered-off adapter while the settings page shows is expected to bring
            // back the dashboard with its banner.
            CrossBleAdapter.Load("{\"adapter\":\"PoweredOff\",\"sensors\":[]}");
            Assert.True(TestApp.WaitFor(() => Host.CurrentPage is DashboardPage && Host.Render().Contains("Bluetooth is off."), 10));

            // Location off while another page shows: the app goes back on the main thread.
            var poppedOnMain = new List<bool>();
            ((Xamarin.Forms.NavigationPage)Host.App.MainPage).PoppedToRoot += (s, e) => poppedOnMain.Add(Platform.Main.IsCurrent);
            Host.Run("tap Settings");
            CrossBleAdapter.Load("{\"location\":false,\"sensors\":[]}");
            // The location banner must replace the Bluetooth banner, not sit beside it.
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("Location is off.") && !Host.Render().Contains("Bluetooth is off."), 10));
            Assert.IsType<DashboardPage>(Host.CurrentPage);
            // `FirstOrDefault` is false on an empty list, so the assertion also fails when no pop
            // happened at all.
            Assert.True(poppedOnMain.FirstOrDefault(), "the pop ran off the main thread");
        }

        /// <summary>
        /// Formats a device in the invariant culture as CO2, temperature, humidity, pressure,
        /// battery, calibration, colour, age in seconds, interval and state. The age is "-" while
        /// `LastMeasurementUpdate` is still `DateTime.MinValue`, meaning nothing was decoded.
        /// </summary>
        static string Describe(Device d) => FormattableString.Invariant(
            $"{d.Co2} {d.Temperature:0.0} {d.Humidity} {d.Pressure} {d.BatteryLevel} {d.CalibrationStatus} {d.CO2LevelStatusColor} ")
            + (d.LastMeasurementUpdate == DateTime.MinValue ? "-" : Math.Round((DateTime.UtcNow - d.LastMeasurementUpdate).TotalSeconds).ToString())
            + $" {d.MeasurementInterval} {d.MeasurementState}";

        /// <summary>
        /// In row 1 the age is 240 s against a one-minute interval, so the state is NotMeasuring
        /// even though the values decode. Row 2 takes its age of 60 s from the separate
        /// measurement-time bytes and leaves the interval Null. Rows 3 and 4 keep only the battery
        /// level. Row 5 is eight bytes and leaves every field at its default.
        /// </summary>
        [Theory]
        [InlineData("2c03ae0194272d57013c00f000", "", "812 21.5 45 101320 87 CO2_CAL_DONE Green 240 One NotMeasuring")] // own age and interval: stale
        [InlineData("f481d8ff10272d5a02", "3c00", "NaN -2.0 45 100000 90 CO2_CAL_DONE Yellow 60 Null NotMeasuring")] // invalid CO2, below zero, age read apart
        [InlineData("2c03ae0194272d5704000000", "", "NaN NaN NaN NaN 87 CO2_CAL_IN_PROGRESS NoColor 0 Null NotMeasuring")] // calibrating: battery only
        [InlineData("2c03ae0194272d5713", "", "NaN NaN NaN NaN 87 CO2_CAL_IN_ERROR_STATE NoColor 0 Null NotMeasuring")] // flags >= 0x10 keep the state
        [InlineData("2c03ae0194272d57", "", "NaN NaN NaN NaN 0 CO2_CAL_IN_ERROR_STATE NoColor - Null NotMeasuring")] // too short
        public void RefreshCurrentMeasurements_decodes_the_measurement_bytes(string measurements, string measurementTime, string expected)
        {
            // The device starts in the error state, so each row shows whether decoding changed the
            // calibration status (rows 1–3) or left it alone (rows 4–5).
            var device = new Device(Preferences.Current) { CalibrationStatus = DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE };

            device.RefreshCurrentMeasurements(Convert.FromHexString(measurements), Convert.FromHexString(measurementTime));

            Assert.Equal(expected, Describe(device));
        }

        /// <summary>
        /// Each row gives buzzer, range, open format, calibration, indication, the yellow/red
        /// levels, the custom yellow/red levels and unit. With four or three bytes the levels stay
        /// 0/0 and the custom levels stay 800/1000. A three-byte status leaves `LastUpdatedStatus`
        /// at MinValue, shown as "unread".
        /// </summary>
        [Theory]
        [InlineData("00630100e8037805", "ThresholdOnce Normal Minimized CO2_CAL_DONE Standard 1000/1400 800/1000 Celsius")]
        [InlineData("0005830a", "ThresholdEach Extended OpenFormat CO2_CAL_DONE Reverse 0/0 800/1000 Fahrenheit")] // 4 bytes: no calibration bits
        [InlineData("000800000000000020035802", "None Normal Minimized CO2_CAL_IN_ERROR_STATE ReverseCustom 800/600 800/600 Fahrenheit")] // no buzzer
        [InlineData("002001000000000058022003", "Off Normal Minimized CO2_CAL_DONE Reverse 600/800 600/800 Celsius")]
        [InlineData("006301", "None Normal Minimized CO2_CAL_DONE Standard 0/0 800/1000 Celsius unread")]
        public void UpdateDraroroStatus_decodes_the_status_bytes(string status, string expected)
        {
            var device = new Device(Preferences.Current);

            device.UpdateDraroroStatus(Convert.FromHexString(status));

            Assert.Equal(expected, $"{device.BuzzerStatus} {device.BLERange} {device.OpenCharacteristic} {device.CalibrationStatus} {device.CO2LevelIndication} "
                + $"{device.CO2LevelYellow}/{device.CO2LevelRed} {device.CO2CustomLevelYellow}/{device.CO2CustomLevelRed} {device.TemperatureUnit}"
                + (device.LastUpdatedStatus == DateTime.MinValue ? " unread" : ""));
        }

        /// <summary>
        /// One object serves as both the scan result and its advertisement data, so the readers see
        /// only the bytes and service UUIDs each row sets. It has no device and a fixed RSSI of
        /// -60.
        /// </summary>
        class Advertisement : IScanResult, IAdvertisementData
        {
            public IDevice Device => null;
            public int Rssi => -60;
            public IAdvertisementData AdvertisementData => this;
            public byte[] ManufacturerData { get; init; }
            public Guid[] ServiceUuids { get; init; } = new Guid[0];
        }

        /// <summary>
        /// The columns are SAF device, connectable, calibration, DFU mode, firmware and hardware.
        /// In the last row two bytes are too short for the versions: firmware reads "0.0", hardware
        /// is null (shown "-"), and DFU mode is true only because the DFU service is listed.
        /// </summary>
        [Theory]
        [InlineData("0207000104000005", false, "True True CO2_CAL_DONE False 0.4.1 5")]
        [InlineData("0207160203000107", false, "True False CO2_CAL_IN_PROGRESS True 256.3.2 7")]
        [InlineData("5900000104000005", false, "False True CO2_CAL_DONE False 0.4.1 5")]
        [InlineData("0207", true, "True True CO2_CAL_DONE True 0.0 -")] // short data: the DFU service tells
        public void The_advertisement_readers_decode_the_manufacturer_data(string data, bool dfuService, string expected)
        {
            // The DFU service UUID is advertised only in rows that ask for it, and the others get
            // an empty array.
            var scan = new Advertisement { ManufacturerData = Convert.FromHexString(data), ServiceUuids = dfuService ? new[] { Bluetooth.DFU_SERVICE } : new Guid[0] };

            Assert.Equal(expected, $"{scan.IsSAFDevice()} {scan.IsConnectable()} {scan.CalibrationStatus()} {scan.IsInDFUMode()} "
                + $"{scan.GetFirmwareVersion()} {scan.GetHardwareVersion() ?? "-"}");
        }

        /// <summary>
        /// Reports the calibration-date UUID, so `AssignGattResults` sends the bytes to
        /// `LastCO2Calibration`. All its other members are inert.
        /// </summary>
        class Characteristic : IGattCharacteristic
        {
            public Guid Uuid => Bluetooth.DRARORO_CO2_CALIBRATION_DATE;
            public bool IsNotifying => false;
            public IObservable<CharacteristicGattResult> WhenNotificationReceived() => null;
            public IObservable<CharacteristicGattResult> Write(byte[] value) => null;
            public IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false) => null;
            public IObservable<CharacteristicGattResult> DisableNotifications() => null;
        }

        /// <summary>
        /// The expected labels map as follows: MaxValue is "factory", MinValue (not assigned) is
        /// "unread", a year-9999 date is "max-N" where N is the days short of MaxValue, a value
        /// within 5 s of now minus 10000 s is "ago", and anything else is the UTC calendar date.
        /// </summary>
        [Theory]
        [InlineData("ffffffffffffffff", "factory")]
        [InlineData("fcffffffffffffff", "max-1")]
        [InlineData("fbffffffffffffff", "max-2")]
        [InlineData("feffffffffffffff", "factory")] // beyond year 9999
        [InlineData("1027000000000000", "ago")] // 10000 s before now
        [InlineData("8085746700000000", "2025-01-01")]
        [InlineData("80857467000000", "unread")] // 7 bytes
        public void AssignGattResults_reads_the_calibration_date_and_its_sentinels(string data, string expected)
        {
            var device = new Device(Preferences.Current);

            // Passes one GATT result for the calibration characteristic, as a read of that
            // characteristic would.
            Bluetooth.AssignGattResults(device, new List<CharacteristicGattResult> { new CharacteristicGattResult(new Characteristic(), Convert.FromHexString(data)) });

            var date = device.LastCO2Calibration;
            // The "ago" check compares with local `DateTime.Now` and allows 5 s of slack for the
            // time the test takes to run.
            Assert.Equal(expected,
                date == DateTime.MaxValue ? "factory"
                : date == DateTime.MinValue ? "unread"
                : date.Year == 9999 ? "max-" + (DateTime.MaxValue - date).TotalDays.ToString("0")
                : Math.Abs((DateTime.Now.AddSeconds(-10000) - date).TotalSeconds) < 5 ? "ago"
                : date.ToUniversalTime().ToString("yyyy-MM-dd"));
        }
    }
}
