/*
 * Firmware upgrade tests run the app through the example host against simulated sensors. One test
 * drives a whole upgrade from the Firmware page back to live readings on the dashboard. Others
 * call the page, the view model and the helpers directly: for a sensor in calibration, a sensor
 * never scanned and a manifest whose package file is absent. Two theories check the package and
 * step count chosen from a bootloader version, and which init and data packets a package zip hands
 * over. Each test begins with TestApp.Start, which quits the previous run, rewrites the settings
 * file and reloads the simulated sensors from the constants below.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using ExampleHost;
using I18NPortable;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Plugin.XamarinNordicDFU;
using Xunit;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.PELLATECExtensions;
using ZalsaRio.ViewModels;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    public class FirmwareUpgradeTests
    {
        const string Name = "CO2 Sensor 1A2B";
        /// <summary>
        /// Writes to this characteristic, joined in the order the simulated adapter records them,
        /// must equal the package's init file followed by its binary.
        /// </summary>
        static readonly Guid DfuPacket = new Guid("8ec90002-f315-4f60-9fb8-838830daea50");

        // Firmware 0.4.1 (advertisement bytes 3..6), hardware 5, fresh readings (CO2 812 ppm).
        const string Sensors = "{\"sensors\":[{\"name\":\"" + Name + "\",\"uuid\":\"00000000-0000-0000-0000-00000001a2b0\","
            + "\"manufacturerData\":\"0207000104000005\",\"read\":{"
            + "\"f0cd1401-95da-4f4b-9ac8-aa55d312af0c\":[\"00630100e8037805\"],"
            + "\"f0cd2002-95da-4f4b-9ac8-aa55d312af0c\":[\"3c00\"],"
            + "\"f0cd1503-95da-4f4b-9ac8-aa55d312af0c\":[\"2c03ae0194272d57013c000a00\"],"
            + "\"f0cd2004-95da-4f4b-9ac8-aa55d312af0c\":[\"0a00\"],"
            + "\"00002a25-0000-1000-8000-00805f9b34fb\":[\"534e2d31413242\"],"
            + "\"00002a26-0000-1000-8000-00805f9b34fb\":[\"302e342e31\"],"
            + "\"00002a27-0000-1000-8000-00805f9b34fb\":[\"35\"]}}]}";

        /// <summary>
        /// The same sensor saved under its name, with a device id equal to the simulated uuid and
        /// the same firmware 0.4.1 and hardware 5.
        /// </summary>
        const string Settings = "{\"Devices\":{\"" + Name + "\":{\"Name\":\"" + Name + "\",\"SerialNumber\":\"SN-1A2B\","
            + "\"HardwareVersion\":\"5\",\"FirmwareVersion\":\"0.4.1\",\"DeviceId\":\"00000000-0000-0000-0000-00000001a2b0\",\"Interval\":1}}}";

        /// <summary>
        /// Hardware 5 wants application 0.4.2 on bootloader 0.2.0; bootloader 0.1.0 moves on
        /// through bl_a.zip and 0.1.50 through bl_b.zip. No test here creates app.zip, bl_a.zip or
        /// bl_b.zip.
        /// </summary>
        const string Manifest = "{\"Version\":\"1.0.0\",\"Hardware\":{\"5\":{"
            + "\"LatestFirmware\":{\"LatestFirmwareVersion\":\"0.4.2\",\"RequiredBootloader\":\"0.2.0\",\"NextVersion\":\"0.4.2\",\"NextVersionPath\":\"app.zip\"},"
            + "\"Bootloaders\":{\"0.1.0\":{\"NextVersion\":\"0.1.50\",\"NextVersionPath\":\"bl_a.zip\"},"
            + "\"0.1.50\":{\"NextVersion\":\"0.2.0\",\"NextVersionPath\":\"bl_b.zip\"}}}}}";

        /// <summary>
        /// A model built straight from a database record with no Bluetooth device attached; a test
        /// that needs one sets DeviceObject itself.
        /// </summary>
        static Models.Device SavedDevice() =>
            new Models.Device(new Database.Device { Name = Name, HardwareVersion = "5", FirmwareVersion = "0.4.1" }, Preferences.Current);

        [Fact]
        public void An_older_sensor_is_upgraded_from_its_settings_and_comes_back_on_the_dashboard()
        {
            TestApp.Start(Sensors, Settings);
            Host.Run("tap ⋮");
            Host.Run("tap Firmware");
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("[ Upgrade firmware ]")));
            Assert.Contains("0.4.2", Host.Render());
            var viewModel = (FirmwareUpgradeViewModel)Host.CurrentPage.BindingContext;
            // A change of FWUpdateProgress queues that value, and any other property change queues
            // the current ProgressMessage. A ConcurrentQueue is used because the upgrade may raise
            // these events off the test thread.
            var texts = new ConcurrentQueue<string>();
            viewModel.PropertyChanged += (s, e) => texts.Enqueue(e.PropertyName == nameof(viewModel.FWUpdateProgress) ? viewModel.FWUpdateProgress : viewModel.ProgressMessage);

            Host.Run("tap Upgrade firmware");

            // The upload may take up to 60 s; the DFU packet writes are then compared with
            // application.dat and application.bin from the package under FW in the data folder.
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("Firmware upgrade finished"), 60));
            using (var zip = ZipFile.OpenRead(Path.Combine(TestApp.DataFolder, "FW", "application_0.4.2.zip")))
            {
                var package = new[] { "application.dat", "application.bin" }.SelectMany(n => Read(zip.GetEntry(n).Open()));
                Assert.Equal(package, CrossBleAdapter.Writes.Where(w => w.Characteristic == DfuPacket).SelectMany(w => w.Data));
            }
            Assert.Contains("Step 1 of 1", texts);
            Assert.Contains("Uploaded 100 %", texts);
            // Two backs lead to the dashboard, where the sensor must reconnect and show 812 within
            // 30 s.
            Host.Run("back");
            Host.Run("back");
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("812") && DeviceList.Current[0].ConnectionStatus == DeviceConnectionStatus.ConnectionSuccessful, 30));
        }

        [Fact]
        public async Task A_sensor_in_calibration_shows_why_and_is_not_upgraded()
        {
            TestApp.Start(Sensors);
            var device = SavedDevice();
            device.CalibrationStatus = DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;
            device.LastScanInfo = DateTime.Now;

            // PerformUpgrade runs on the main thread, and its task is awaited for at most 10 s;
            // the adapter must record no writes at all.
            var upgrade = Platform.Main.Invoke(() => FirmwareUpgradePage.PerformUpgrade(device, BLEService.Current));

            await upgrade.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(I18N.Current["fwUpgradeCalibrationInProgress"], Host.Render());
            Assert.Empty(CrossBleAdapter.Writes);
        }

        [Fact]
        public async Task A_sensor_gone_out_of_range_ends_the_upgrade_with_an_error_code()
        {
            TestApp.Start(Sensors);
            // The device has no scanned Bluetooth device, unlike in the next test, and Upgrade is
            // expected to return the code UNKNOWN_ERROR.
            var viewModel = Platform.Main.Invoke(() => new FirmwareUpgradeViewModel(SavedDevice(), BLEService.Current));

            Assert.Equal("UNKNOWN_ERROR", await viewModel.Upgrade());
        }

        [Fact]
        public async Task A_manifest_entry_without_its_package_ends_with_FAILED_TO_FIND_UPDATE_FILE()
        {
            TestApp.Start(Sensors);
            var device = SavedDevice();
            // The first device from the simulated scan is attached, so the expected failure is the
            // package file, which the manifest names but nothing creates.
            device.DeviceObject = (await CrossBleAdapter.Current.Scan().Take(1).ToTask()).Device;

            var result = await DFUHelpers.TryUpgrade(new DFU(), device, JsonConvert.DeserializeObject<FWManifest>(Manifest));

            Assert.Equal("FAILED_TO_FIND_UPDATE_FILE", result.OtherError);
        }

        [Theory]
        [InlineData("0.2.0", "app.zip", 1)]    // bootloader new enough: the application only
        [InlineData("0.1.60", "bl_b.zip", 2)]  // one bootloader package, then the application
        [InlineData("0.1.20", "bl_a.zip", 5)]  // legacy boost (steps 1-3), bl_b from 0.1.50, the application
        public void The_next_package_and_the_step_count_follow_the_bootloader(string bootloader, string package, int steps)
        {
            var hardware = JsonConvert.DeserializeObject<FWManifest>(Manifest).GetDeviceFWInfo("5");

            // Traced through the manifest: 0.2.0 meets RequiredBootloader, so app.zip. 0.1.60 lies
            // between 0.1.50 and 0.2.0, so it gets bl_b.zip from the 0.1.50 entry. 0.1.20 lies
            // between 0.1.0 and 0.1.50, so it gets bl_a.zip.
            Assert.Equal(package, hardware.GetNextFirmware(bootloader).NextVersionPath);
            Assert.Equal(steps, FWProcessSteps.FromManifest(hardware, new Version(bootloader), DFUHelpers.LegacyBoostVersion).TotalSteps);
        }

        [Theory]
        [InlineData(FirmwareUpgradeType.Firmware, "app")]
        [InlineData(FirmwareUpgradeType.SoftdeviceBootloader, "sd")]
        public async Task A_package_hands_over_the_init_and_data_packets_its_manifest_names(FirmwareUpgradeType type, string name)
        {
            // The package's manifest names both an application pair and a softdevice_bootloader
            // pair, so only the upgrade type decides which pair is handed over.
            var path = Path.Combine(TestApp.DataFolder, "package.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var entries = new Dictionary<string, string>
                {
                    ["manifest.json"] = "{\"manifest\":{\"application\":{\"bin_file\":\"app.bin\",\"dat_file\":\"app.dat\"},"
                        + "\"softdevice_bootloader\":{\"bin_file\":\"sd.bin\",\"dat_file\":\"sd.dat\"}}}",
                    ["app.dat"] = "app init", ["app.bin"] = "app data", ["sd.dat"] = "sd init", ["sd.bin"] = "sd data",
                };
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()))
                        writer.Write(entry.Value);
            }
            string init = null, data = null;

            // The callback gets the init stream and then the data stream; both are cast to
            // MemoryStream, so any other stream type fails the test.
            await DFUHelpers.PipeDFUStreams(path, type, (i, d) =>
            {
                (init, data) = (Encoding.UTF8.GetString(((MemoryStream)i).ToArray()), Encoding.UTF8.GetString(((MemoryStream)d).ToArray()));
                return Task.CompletedTask;
            });

            Assert.Equal((name + " init", name + " data"), (init, data));
            File.Delete(path);
        }

        /// <summary>
        /// Copies the stream into a byte array and disposes it; here the stream is a zip entry.
        /// </summary>
        static byte[] Read(Stream stream)
        {
            using (stream)
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
