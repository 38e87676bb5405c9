/*
 * Drives the app through Host commands against simulated sensors. Sensors and Sensor describe what
 * the BLE adapter reports, Saved describes what the database holds, and TestApp.Start loads both
 * before the app starts. The flows cover pairing from the scan, the list dropping and regaining a
 * silent sensor, removal and the upgrade offer from the tile menu, and a failed pairing. Smaller
 * tests check advertisement parsing, the saved record's fields, and the scan list's filtering
 * through a proxy that captures the scan callback. Host, DeviceList.Current and the database are
 * process-wide, so each test either begins with TestApp.Start or builds its own objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Acr.UserDialogs;
using ExampleHost;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using ZalsaRio.Database;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using ZalsaRio.Views;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Tests
{
    /// <summary>Add a sensor from the scan, then remove it, or upgrade it from the tile menu.</summary>
    public class AddRemoveSensorTests
    {
        /// <summary>
        /// Manufacturer data to advertise: sensors given Fw041 are treated as supported in these
        /// tests, and the one given Fw010 as unsupported.
        /// </summary>
        const string Fw041 = "0207000104000005", Fw010 = "0207000001000005";

        /// <summary>
        /// Name and uuid both come from id, so "3C4D" gives "CO2 Sensor 3C4D" and a uuid ending in
        /// 3C4D0. The read map gives a value per characteristic; with answersStatus false its first
        /// entry is left out, so reading that characteristic gets no answer.
        /// </summary>
        static string Sensor(string id, string advertisement, bool answersStatus = true) =>
            $"{{\"name\":\"CO2 Sensor {id}\",\"uuid\":\"00000000-0000-0000-0000-0000000{id}0\",\"manufacturerData\":\"{advertisement}\",\"read\":{{"
            + (answersStatus ? "\"f0cd1401-95da-4f4b-9ac8-aa55d312af0c\":[\"00630100e8037805\"]," : "")
            + "\"f0cd1503-95da-4f4b-9ac8-aa55d312af0c\":[\"2c03ae0194272d57013c000a00\"],\"00002a26-0000-1000-8000-00805f9b34fb\":[\"302e342e31\"]}}";

        static string Sensors(params string[] sensors) => "{\"sensors\":[" + string.Join(",", sensors) + "]}";

        /// <summary>
        /// Records are keyed by the same name and carry the same uuid that Sensor builds, so a
        /// saved sensor and its simulated one match.
        /// </summary>
        static string Saved(params (string Id, string Firmware)[] sensors) => "{\"Devices\":{" + string.Join(",", sensors.Select(s =>
            $"\"CO2 Sensor {s.Id}\":{{\"Name\":\"CO2 Sensor {s.Id}\",\"FirmwareVersion\":\"{s.Firmware}\",\"DeviceId\":\"00000000-0000-0000-0000-0000000{s.Id}0\"}}")) + "}}";

        [Fact]
        public void A_nearby_sensor_is_paired_from_the_scan_and_kept_after_a_restart()
        {
            // 1A2B is already saved, so the scan should list 3C4D and not 1A2B.
            TestApp.Start(Sensors(Sensor("1A2B", Fw041), Sensor("3C4D", Fw041)), Saved(("1A2B", "0.4.1")));

            Host.Run("tap Add sensor");
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("CO2 Sensor 3C4D"), 20));
            Assert.DoesNotContain("1A2B", Host.Render());

            // Silent for over a minute, the sensor leaves the list; heard again, it comes back. The
            // shown list changes on the main thread only.
            var scan = (DeviceScanViewModel)Host.CurrentPage.BindingContext;
            var offMain = 0;
            // Counts list changes made off the main thread; the assertion further down needs zero.
            scan.LocalDeviceList.CollectionChanged += (s, e) => { if (!Platform.Main.IsCurrent) offMain++; };
            // From here on only 1A2B is heard, so 3C4D, the single listed entry, stops being
            // refreshed.
            CrossBleAdapter.Load(Sensors(Sensor("1A2B", Fw041)));
            System.Threading.Thread.Sleep(1500);
            // Setting its last scan time to MinValue makes it older than a minute without waiting
            // that long.
            Platform.Main.Invoke(() => scan.LocalDeviceList.Single().LastScanInfo = DateTime.MinValue);
            Assert.True(TestApp.WaitFor(() => !Host.Render().Contains("3C4D"), 10));
            CrossBleAdapter.Load(Sensors(Sensor("1A2B", Fw041), Sensor("3C4D", Fw041)));
            Assert.True(TestApp.WaitFor(() => Host.Render().Contains("CO2 Sensor 3C4D"), 10));
            Assert.Equal(0, offMain);

            Host.Run("tap CO2 Sensor 3C4D");
            // Run returns after its settle pause while pairing is still going on, so the progress
            // dialog is still current.
            Assert.Equal("Pairing sensor", UserDialogs.Current?.Title);
            Assert.True(TestApp.WaitFor(() => Host.CurrentPage is DashboardPage, 30));
            Assert.Null(UserDialogs.Current);
            // After pairing, the record must hold the sensor's uuid and the firmware version read
            // from it.
            var saved = DataBaseCore.Read().Devices["CO2 Sensor 3C4D"];
            Assert.Equal(new Guid("00000000-0000-0000-0000-00000003C4D0"), saved.DeviceId);
            Assert.Equal("0.4.1", saved.FirmwareVersion);

            // After Restart the sensor must still be listed, this time from the saved record.
            TestApp.Restart();
            Assert.Contains("CO2 Sensor 3C4D", Host.Render());
        }

        [Fact]
        public void A_discovery_asked_for_in_the_background_scans_once_the_service_starts()
        {
            TestApp.Start(Sensors(Sensor("3C4D", Fw041)));
            // BLEService is built through its non-public constructor. Dashboard scheduling, a
            // discovery request and its resume all come before Start; the sleeps give background
            // work time between the steps, and a result must arrive once Start runs.
            var service = (BLEService)Activator.CreateInstance(typeof(BLEService), nonPublic: true);
            var seen = 0;
            service.StartDashboardScheduling();
            System.Threading.Thread.Sleep(300);
            service.StartDiscoveryScan(result => seen++);
            service.ResumeDiscoveryScan();
            System.Threading.Thread.Sleep(300);
            service.Start();
            Assert.True(TestApp.WaitFor(() => seen > 0, 10));
            service.Stop();
        }

        [Fact]
        public void Sensors_are_removed_from_the_tile_menu_and_the_unsupported_one_is_offered_the_upgrade()
        {
            TestApp.Start(Sensors(Sensor("1A2B", Fw041), Sensor("3C4D", Fw010)), Saved(("1A2B", "0.4.1"), ("3C4D", "0.1.0")));

            // Find takes the first "⋮" in page order, which belongs to 1A2B, as the saved-keys
            // check below shows.
            Host.Run("tap ⋮");
            Assert.IsType<DeviceSettingsPage>(Host.CurrentPage);
            Host.Run("tap Remove from My devices");
            // "Yes" answers the confirmation alert that the removal raises.
            Host.Run("Yes");
            Assert.True(TestApp.WaitFor(() => Host.CurrentPage is DashboardPage, 5));
            Assert.Equal(new[] { "CO2 Sensor 3C4D" }, DataBaseCore.Read().Devices.Keys);

            var unsupported = DeviceList.Current.Single();
            Assert.True(TestApp.WaitFor(unsupported.CanConnect, 20));
            // Run's output includes the action sheet's question, printed by AskDialog, so the
            // choices can be checked in it.
            var sheet = Host.Run("tap ⋮");
            Assert.Contains("Upgrade firmware", sheet);
            // The sheet is answered with a choice's text, then the confirmation with Yes, which
            // leaves no saved sensors.
            Host.Run("Remove from My devices?");
            Host.Run("Yes");
            Assert.Empty(DataBaseCore.Read().Devices);
            Assert.Contains("No sensors yet", Host.Render());
        }

        [Fact]
        public void An_unsupported_sensor_offers_the_update_and_one_whose_status_never_answers_fails_with_an_alert()
        {
            var alerts = new List<string>();
            // The test's own list receives alerts alongside Host's queue; it is unsubscribed in
            // finally so later tests do not feed it.
            MessagingCenter.Subscribe<Page, AlertArguments>(alerts, Page.AlertSignalName, (page, alert) => alerts.Add(alert.Message));
            try
            {
                // 3C4D advertises the unsupported firmware; 5E6F never answers the characteristic
                // that answersStatus leaves out.
                TestApp.Start(Sensors(Sensor("3C4D", Fw010), Sensor("5E6F", Fw041, answersStatus: false)));
                Host.Run("tap Add sensor");
                Assert.True(TestApp.WaitFor(() => Host.Render().Contains("CO2 Sensor 5E6F"), 20));

                Host.Run("tap CO2 Sensor 3C4D");
                // START UPDATE is the update popup's button text, and the popup names the tapped
                // sensor.
                Assert.True(TestApp.WaitFor(() => Host.Render().Contains("START UPDATE"), 30));
                Assert.Contains("CO2 Sensor 3C4D", Host.Render());
                // CANCEL hides the popup, so START UPDATE drops out of the render.
                Host.Run("tap CANCEL");
                Assert.DoesNotContain("START UPDATE", Host.Render());

                // Pairing retries for 30 s of connection time before it gives up.
                Host.Run("tap CO2 Sensor 5E6F");
                Assert.True(TestApp.WaitFor(() => alerts.Count > 0, 60));
                Assert.Equal("Pairing failed. Bring the sensor closer and try again.", alerts.Single());
                // OK answers the failure alert; the scan resumes and lists 5E6F again, and nothing
                // was added to the device list.
                Host.Run("OK");
                Assert.True(TestApp.WaitFor(() => Host.Render().Contains("CO2 Sensor 5E6F"), 10));
                Assert.Empty(DeviceList.Current);
            }
            finally
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(alerts, Page.AlertSignalName);
            }
        }

        /// <summary>
        /// Minimal implementations of the plugin's scan interfaces, used to feed results by hand;
        /// Dev's connection members return null or do nothing.
        /// </summary>
        record Adv(byte[] ManufacturerData, Guid[] ServiceUuids) : IAdvertisementData;
        record Scan(IDevice Device, int Rssi, IAdvertisementData AdvertisementData) : IScanResult;
        record Dev(string Name, Guid Uuid) : IDevice
        {
            public PairingStatus PairingStatus => PairingStatus.NotPaired;
            public void CancelConnection() { }
            public IObservable<ConnectionStatus> WhenStatusChanged() => null;
            public IObservable<IGattService> DiscoverServices() => null;
            public IObservable<bool> PairingRequest() => null;
        }

        [Theory]
        [InlineData("0207010104000005", false, true, true, false, "0.4.1")] // state 1 is connectable
        [InlineData("0207120302010005", false, true, false, true, "1.2.3")] // state 2, DFU flag
        [InlineData("0107", false, false, true, false, "0.0")] // other maker, too short for the rest
        [InlineData("", true, false, true, true, "0.0")] // no data: the DFU service tells the mode
        public void Advertisement_bytes_tell_maker_connectability_DFU_mode_and_firmware(string hex, bool dfuService, bool ours, bool connectable, bool inDfu, string firmware)
        {
            // An empty hex string gives null manufacturer data; dfuService adds the DFU service
            // uuid to the advertised services.
            var scan = new Scan(null, -60, new Adv(hex == "" ? null : Convert.FromHexString(hex),
                dfuService ? new[] { Bluetooth.DFU_SERVICE } : new Guid[0]));

            Assert.Equal(ours, scan.IsSAFDevice());
            Assert.Equal(connectable, scan.IsConnectable());
            Assert.Equal(inDfu, scan.IsInDFUMode());
            Assert.Equal(firmware, scan.GetFirmwareVersion().ToString());
        }

        [Fact]
        public void Adding_saves_every_field_and_removing_deletes_the_record()
        {
            // Runs with no simulated sensors.
            TestApp.Start(null);
            var id = Guid.NewGuid();
            var device = new Device(Preferences.Current) { Name = "CO2 Sensor 7A8B" };
            device.DisplayName = "Kitchen";
            device.SerialNumber = "SN-7A8B";
            device.Hardware = "5";
            device.Firmware = new Version(0, 4, 1);
            device.Id = id;
            device.LastOpenedChartType = MeasurementType.Humidity;
            device.CO2LevelIndication = Co2LevelIndication.Custom;
            device.CO2LevelYellow = 900;
            device.CO2LevelRed = 1500;
            device.CO2CustomLevelYellow = 700;
            device.CO2CustomLevelRed = 1100;
            device.MeasurementInterval = RefreshInterval.Five;
            device.BuzzerStatus = BuzzerStatus.ThresholdEach;
            device.BLERange = BLERange.Extended;
            device.OpenCharacteristic = OpenCharacteristic.OpenFormat;
            device.LoRaEnabled = true;
            var list = new DeviceList();

            // Adding writes the record. The expected record shows the field mapping: Hardware
            // becomes HardwareVersion, Firmware 0.4.1 becomes the string "0.4.1", and LoRaEnabled
            // true becomes LoRa 1.
            list.Add(device);
            Assert.Equal(new Database.Device
            {
                Name = "CO2 Sensor 7A8B", DisplayName = "Kitchen", SerialNumber = "SN-7A8B", HardwareVersion = "5",
                FirmwareVersion = "0.4.1", DeviceId = id, LastOpenedFullGraph = MeasurementType.Humidity,
                Co2Indication = Co2LevelIndication.Custom, Co2Yellow = 900, Co2Red = 1500, Co2CustomYellow = 700,
                Co2CustomRed = 1100, Interval = RefreshInterval.Five, Buzzer = BuzzerStatus.ThresholdEach,
                BLEMode = BLERange.Extended, OpenChar = OpenCharacteristic.OpenFormat, LoRa = 1,
            }, DataBaseCore.Read().Devices["CO2 Sensor 7A8B"]);

            // Removing deletes the record, which leaves the database empty.
            list.Remove(device);
            Assert.Empty(DataBaseCore.Read().Devices);
        }

        /// <summary>
        /// Implements IBLEService through DispatchProxy. Every call returns null, and the callback
        /// passed to StartDiscoveryScan is kept in OnScan so the test can deliver scan results
        /// itself.
        /// </summary>
        public class ScanCapture : DispatchProxy
        {
            public Action<IScanResult> OnScan;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == nameof(IBLEService.StartDiscoveryScan))
                    OnScan = (Action<IScanResult>)args[0];
                return null;
            }
        }

        [Fact]
        public void The_scan_lists_a_sensor_once_and_skips_saved_ones_whatever_their_case_or_DFU_suffix()
        {
            var service = DispatchProxy.Create<IBLEService, ScanCapture>();
            var saved = new List<Device> { new Device(Preferences.Current) { Name = "CO2 Sensor 1A2B" } };
            // Building the view model has to register its scan callback, since OnScan is called
            // next.
            var viewModel = new DeviceScanViewModel(null, saved, service, Preferences.Current);
            Guid savedId = Guid.NewGuid(), newId = Guid.NewGuid();

            // The saved sensor arrives in lower case and again with a DFU suffix, and the new
            // sensor arrives twice; only one entry, for 3C4D, may be listed.
            foreach (var (name, id) in new[] { ("co2 sensor 1a2b", savedId), ("CO2 Sensor 1A2BDFU", savedId), ("CO2 Sensor 3C4D", newId), ("CO2 Sensor 3C4D", newId) })
                ((ScanCapture)(object)service).OnScan(new Scan(new Dev(name, id), -60, new Adv(Convert.FromHexString(Fw041), new Guid[0])));
            Platform.Main.Invoke(() => { }); // the results are listed on the main thread

            Assert.Equal(new[] { "CO2 Sensor 3C4D" }, viewModel.LocalDeviceList.Select(d => d.Name));
        }
    }
}
