/*
 * Opens the saved sensor's settings and calibration pages through the test host and checks which
 * bytes reach the fake adapter's write log. The served status characteristic holds a queue, so a
 * read after a write returns the next entry, and the tests use this to show the page following
 * values read back from the sensor. `OpenSettings` must run first in the UI tests, because it
 * waits for the first interval read before navigating. The theories check command equality, the
 * apply rule for CO2 indication, the mode command bytes and status decoding on bare devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExampleHost;
using Plugin.BluetoothLE;
using Xunit;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    /// <summary>
    /// Sensor settings, CO2 indication, calibration, and the rules they rest on.
    /// </summary>
    public class DeviceSettingsTests
    {
        /// <summary>
        /// Shared suffix of every characteristic UUID, and each characteristic differs only in its
        /// first eight hex digits.
        /// </summary>
        const string Uuid = "-95da-4f4b-9ac8-aa55d312af0c";
        /// <summary>
        /// The one saved sensor, whose DeviceId matches the uuid the fake adapter serves in
        /// `Sensors`.
        /// </summary>
        const string Settings = "{\"Devices\":{\"CO2 Sensor 1A2B\":{\"Name\":\"CO2 Sensor 1A2B\",\"SerialNumber\":\"SN-1A2B\","
            + "\"HardwareVersion\":\"5\",\"FirmwareVersion\":\"0.4.1\",\"DeviceId\":\"00000000-0000-0000-0000-00000001a2b0\",\"Buzzer\":2}}}";

        // The sensor of example/sensors.json (no stored log); status is its queue of status reads.
        static string Sensors(string status) => "{\"sensors\":[{\"name\":\"CO2 Sensor 1A2B\",\"uuid\":\"00000000-0000-0000-0000-00000001a2b0\","
            + "\"rssi\":-60,\"manufacturerData\":\"0207000104000005\",\"read\":{"
            + $"\"f0cd1401{Uuid}\":[{status}],\"f0cd2002{Uuid}\":[\"3c00\",\"2c01\"],\"f0cd1502{Uuid}\":[\"8085746700000000\"],"
            + $"\"f0cd1503{Uuid}\":[\"2c03ae0194272d57013c000a00\"],\"f0cd2004{Uuid}\":[\"0a00\"]}}}}]}}";

        // Starts the app, waits for the first reads (the interval read says 60 s) and opens the sensor's settings.
        static DeviceSettingsViewModel OpenSettings(string status)
        {
            TestApp.Start(Sensors(status), Settings);
            // Settings are opened only after the first interval read has set One, so later
            // assertions start from a known state.
            Assert.True(TestApp.WaitFor(() => DeviceList.Current.FirstOrDefault()?.MeasurementInterval == RefreshInterval.One));
            Host.Run("tap ⋮");
            // The view model is taken from the page's BindingContext, so the test reads the same
            // object that the page binds to.
            return (DeviceSettingsViewModel)Assert.IsType<DeviceSettingsPage>(Host.CurrentPage).BindingContext;
        }

        /// <summary>
        /// Matches against every recorded write in any order, ignoring hex case.
        /// </summary>
        static bool Written(string hex) => CrossBleAdapter.Writes.Any(w => Convert.ToHexString(w.Data).Equals(hex, StringComparison.OrdinalIgnoreCase));

        // Runs a command and waits a little longer than usual, for the write and its toast.
        static string Slow(string command)
        {
            // The settle time is restored in `finally`, so a failing command does not slow the
            // tests that follow.
            int settle = Host.SettleMilliseconds;
            Host.SettleMilliseconds = 1500;
            try { return Host.Run(command); }
            finally { Host.SettleMilliseconds = settle; }
        }

        [Fact]
        public void Settings_changes_are_written_and_the_page_follows_the_values_read_back()
        {
            // then each buzzer, normal range, no smart-home format; afterwards repeated alarm and extended range
            var vm = OpenSettings("\"00630100e8037805\",\"00610300e8037805\"");

            Assert.Contains("toast: Info: Setting saved", Slow("tap 5 minutes"));
            // The write went to characteristic f0cd1402. "9005" has the same bytes as the second
            // interval task in the `BLETask` test below.
            Assert.Equal($"f0cd1402{Uuid}", CrossBleAdapter.Writes.Last().Characteristic.ToString());
            Assert.True(Written("9005"));
            // The interval shown comes from the 300 s read-back, not from the tap itself.
            Assert.Equal(RefreshInterval.Five, vm.MeasurementInterval); // the interval read after the write says 300 s
            Assert.Contains("Measures every 5 minutes", Host.Render());

            Slow("tap Repeated alarm");
            // The buzzer and range asserted next come from the second status entry, 00610300…, not
            // from the written command.
            Assert.True(Written("74a103"));
            Assert.Equal(BuzzerStatus.ThresholdEach, vm.BuzzerStatus);
            Assert.Equal(BLERange.Extended, vm.BLERange);
            // Range is already Extended from the read-back, yet tapping it still writes "9201", as
            // the next assertion expects.
            Slow("tap Extended");
            Slow("toggle Smart-home format");
            Assert.True(Written("9201") && Written("9101"));

            Host.Run("enter Name = Office");
            // A rename updates the page title and is saved to the settings file as DisplayName.
            Assert.Equal("Office", Host.CurrentPage.Title);
            Assert.Contains("\"DisplayName\":\"Office\"", System.IO.File.ReadAllText(TestApp.SettingsPath));
        }

        [Fact]
        public void Custom_CO2_levels_are_checked_and_written_with_the_standard_ones()
        {
            OpenSettings("\"00630100e8037805\"");
            Host.Run("tap CO2 indication");
            // Choosing Custom with the default custom levels is expected to leave Apply enabled.
            Assert.DoesNotContain("[ Apply ] (disabled)", Host.Run("tap Custom"));

            var invalid = Host.Run("enter Yellow level (ppm) = 250");
            // 250 ppm is below 300, so a validation message shows and Apply is disabled.
            Assert.Contains("Levels must be between 300 and 2000 ppm and differ", invalid);
            Assert.Contains("[ Apply ] (disabled)", invalid);

            Host.Run("enter Yellow level (ppm) = 800");
            Host.Run("enter Red level (ppm) = 1200");
            Assert.Contains("toast: Info: CO2 indication set", Slow("tap Apply"));
            // The write carries the standard levels first and then the custom ones, each as a
            // little-endian u16. For example e803 is 1000 and b004 is 1200.
            Assert.True(Written("74a4e80378052003b004")); // 1000, 1400, 800, 1200
            // After Apply the app returns to the settings page.
            Assert.IsType<DeviceSettingsPage>(Host.CurrentPage);
        }

        [Fact]
        public void Calibration_starts_after_confirmation_shows_its_progress_and_can_be_stopped()
        {
            // done, then in progress (byte 1 bits 2-3 = 01) at 40 %
            OpenSettings("\"00630100e8037805\",\"00670128e8037805\"");
            Host.Run("tap Calibration");
            // The first tap shows only the confirmation text, and the second tap, run slowly,
            // confirms it and sends the start command.
            Assert.Contains("Place the sensor outdoors", Host.Run("tap Start calibration"));
            Slow("tap Start calibration");

            // The start command is 12 bytes: the 4-byte "74730051" followed by an 8-byte Unix time
            // in seconds, which must lie no more than 30 s before the test reads it.
            var start = CrossBleAdapter.Writes.First(w => w.Data.Length == 12).Data;
            Assert.Equal("74730051", Convert.ToHexString(start, 0, 4).ToLowerInvariant());
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)BitConverter.ToUInt64(start, 4), 0, 30);
            var vm = (DeviceCalibrationViewModel)Host.CurrentPage.BindingContext;
            // The second status entry reports calibration in progress at 40 %, which the view
            // model exposes as 0.4.
            Assert.True(TestApp.WaitFor(() => vm.Calibrating && vm.CalibrationProgress == 0.4f, 10));
            var page = Host.Render();
            Assert.Contains("progress 40%", page);
            // Here (100 − 40) × 15 + 4 = 904 s, shown as "15 minutes left".
            Assert.Contains("15 minutes left", page); // (100 - 40) * 15 + 4 s on hardware 5

            Host.Run("tap Cancel");
            // Cancel opens a prompt and "Stop" confirms it, which is expected to write the stop
            // command "7470".
            Host.Run("Stop");
            Assert.True(TestApp.WaitFor(() => Written("7470"), 10));
        }

        [Fact]
        public void Writes_to_one_characteristic_are_one_task_and_a_missing_task_compares_with_null()
        {
            BLETask none = null;
            // Comparing a null `BLETask` with null must work through the operators without
            // dereferencing it.
            Assert.True(none == null);
            Assert.False(none != null);
            var first = new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, new byte[] { 0x90, 0x01 }, typeof(RefreshInterval), Bluetooth.DRARORO_DATA_LOG_INTERVAL);
            var second = new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, new byte[] { 0x90, 0x05 }, typeof(RefreshInterval), Bluetooth.DRARORO_DATA_LOG_INTERVAL);
            // The two tasks differ only in value, yet they compare equal and hash alike, so a set
            // keeps one task per characteristic.
            Assert.True(first == second);
            Assert.Single(new HashSet<BLETask> { first, second });
        }

        [Theory]
        [InlineData(Co2LevelIndication.Standard, Co2LevelIndication.Standard, 800, 1000, false)] // nothing to change
        [InlineData(Co2LevelIndication.Reverse, Co2LevelIndication.Standard, 800, 1000, true)] // back to standard
        [InlineData(Co2LevelIndication.Standard, Co2LevelIndication.Custom, 800, 1000, true)] // to custom
        [InlineData(Co2LevelIndication.Custom, Co2LevelIndication.Custom, 800, 1000, false)] // the sensor's levels
        [InlineData(Co2LevelIndication.Custom, Co2LevelIndication.Custom, 1500, 800, true)] // yellow over red is allowed
        [InlineData(Co2LevelIndication.Custom, Co2LevelIndication.Custom, 250, 1000, false)] // out of 300..2000
        [InlineData(Co2LevelIndication.Custom, Co2LevelIndication.Custom, 1200, 1200, false)] // equal levels
        public void Apply_is_allowed_only_for_a_change_with_valid_custom_levels(Co2LevelIndication sensor, Co2LevelIndication chosen, int yellow, int red, bool canApply)
        {
            // The device record sets no custom levels, so the view model starts from the defaults,
            // which are 800/1000 as seen in the status tests.
            var device = new Device(new Database.Device { Name = "T", FirmwareVersion = "0.4.1", Co2Indication = sensor }, new Preferences());
            var vm = new CO2IndicationViewModel(null, device, null, null);
            bool lastCanExecute = false;
            // `CanExecute` is re-read each time `CanExecuteChanged` fires, so the test fails if
            // the command misses the event after the last property change.
            vm.ApplyIndication.CanExecuteChanged += (s, e) => lastCanExecute = vm.ApplyIndication.CanExecute(null);

            vm.ChangeIndication.Execute(chosen);
            vm.CO2CustomLevelYellow = yellow;
            vm.CO2CustomLevelRed = red;

            Assert.Equal(canApply, vm.CanApplyIndication);
            Assert.Equal(canApply, lastCanExecute);
        }

        [Theory]
        [InlineData(Co2LevelIndication.Custom, false, "74a4e80378052003b004")] // 1000, 1400, 800, 1200 as u16 little-endian
        [InlineData(Co2LevelIndication.Standard, false, "74a3")]
        [InlineData(Co2LevelIndication.Custom, true, "74a202")] // firmware before 0.4.1: the mode only
        public void CO2_mode_commands(Co2LevelIndication mode, bool modeOnly, string expected)
        {
            var device = new Device(new Database.Device { Name = "T" }, new Preferences());
            if (modeOnly)
                BLEService.Current.SetCo2Mode(device, mode, _ => { });
            else
                BLEService.Current.SetCo2Mode(device, mode, new uint[] { 1000, 1400, 800, 1200 });

            // Pops as many tasks as `PriorityTasksCount` reports, and exactly one of them must be
            // a write.
            var tasks = Enumerable.Range(0, device.PriorityTasksCount()).Select(_ => device.PopTask()).ToList();
            Assert.Equal(expected, Convert.ToHexString(tasks.Single(t => t.Type == TaskType.Write).Value).ToLowerInvariant());
        }

        [Theory]
        [InlineData("00620000e8037805", BuzzerStatus.None, BLERange.Normal, OpenCharacteristic.Minimized, DeviceCalibrationStatus.CO2_CAL_DONE)]
        [InlineData("00620100e8037805", BuzzerStatus.Off, BLERange.Normal, OpenCharacteristic.Minimized, DeviceCalibrationStatus.CO2_CAL_DONE)]
        [InlineData("006b8300e8037805", BuzzerStatus.ThresholdOnce, BLERange.Extended, OpenCharacteristic.OpenFormat, DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE)]
        [InlineData("00650128", BuzzerStatus.ThresholdEach, BLERange.Normal, OpenCharacteristic.Minimized, DeviceCalibrationStatus.CO2_CAL_DONE)] // 4 bytes: calibration bits not trusted
        public void Status_bytes_give_the_settings_shown(string status, BuzzerStatus buzzer, BLERange range, OpenCharacteristic open, DeviceCalibrationStatus calibration)
        {
            // Row 4 sets bits in its fourth byte, yet a 4-byte status is expected to keep
            // CO2_CAL_DONE.
            var device = new Device(new Database.Device { Name = "T" }, new Preferences());

            device.UpdateDraroroStatus(Convert.FromHexString(status));

            Assert.Equal((buzzer, range, open, calibration), (device.BuzzerStatus, device.BLERange, device.OpenCharacteristic, device.CalibrationStatus));
        }
    }
}
