/*
 * Backs the dashboard. The constructor builds commands that open the global settings, the device
 * scan, a sensor's graph or its full-screen view; each goes through Open, so the busy guard
 * applies. Two service-disabled flags combine into ServicesAvailable. Opening full screen stores
 * the sensor's serial in Preferences, and StartFullscreen uses that serial later to reopen the
 * same view.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.Logger;
using ZalsaRio.Views;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.ViewModels
{
    /// <summary>
    /// The dashboard: the user's sensors with their live readings and the disabled-service
    /// banners.
    /// </summary>
    public class DashboardViewModel : BaseViewModel
    {
        private readonly IBLEService bleService;

        public DeviceList DeviceList { get; private set; }
        public Preferences Preferences { get; private set; }

        public Command OnDeviceSettingsTapped { get; set; }
        public ICommand OpenGlobalSettings { get; private set; }
        public ICommand AddDevice { get; private set; }
        public ICommand OpenGraph { get; private set; }
        public ICommand OpenFullScreen { get; private set; }

        private bool bluetoothServiceDisabled;
        public bool BluetoothServiceDisabled
        {
            get => bluetoothServiceDisabled;
            // The callback also notifies ServicesAvailable, because that property is computed from
            // this flag and has no setter of its own.
            set => SetProperty(ref bluetoothServiceDisabled, value, () => OnPropertyChanged(nameof(ServicesAvailable)));
        }

        private bool locationServiceDisabled;
        public bool LocationServiceDisabled
        {
            get => locationServiceDisabled;
            set => SetProperty(ref locationServiceDisabled, value, () => OnPropertyChanged(nameof(ServicesAvailable)));
        }

        /// <summary>
        /// Example: Bluetooth disabled and location enabled gives false; only both enabled gives
        /// true.
        /// </summary>
        public bool ServicesAvailable => !BluetoothServiceDisabled && !LocationServiceDisabled;

        public DashboardViewModel(INavigation navigation, DeviceList deviceList, IBLEService bleService, Preferences preferences)
        {
            AppLogger.LogPageOpen("Dashboard");
            Navigation = navigation;
            DeviceList = deviceList;
            Preferences = preferences;
            this.bleService = bleService;

            OpenGlobalSettings = new Command(async () => await Open(() => new GlobalSettingsView(DeviceList, bleService, Preferences)));
            AddDevice = new Command(async () => await Open(() => new DeviceScan(DeviceList, bleService, Preferences)));
            // The graph opens on the chart type last used for this sensor.
            OpenGraph = new Command<Device>(async device => await Open(() => new GraphPage(device, device.LastOpenedChartType, DeviceList, bleService, Preferences)));
            OpenFullScreen = new Command<Device>(async device =>
            {
                // The serial is stored before Open is called, so it is saved even when Open
                // returns early because the view model is busy.
                Preferences.FullScreenSerial = device.SerialNumber;
                await Open(() => new FullScreenPage(device, Preferences));
            });
        }

        public void StartScheduling()
        {
            // Delegates the dashboard refresh schedule to the BLE service.
            bleService.StartDashboardScheduling();
        }

        /// <summary>
        /// Reopens the full-screen view of the sensor whose serial was stored when it was opened.
        /// </summary>
        public async Task StartFullscreen()
        {
            var serial = Preferences.FullScreenSerial;
            // Nothing happens when no serial is stored or when a FullScreenPage is already on top
            // of the stack, which prevents pushing it twice.
            if (string.IsNullOrEmpty(serial) || Navigation.NavigationStack.LastOrDefault() is FullScreenPage)
                return;
            // Takes the first sensor whose serial matches; if none matches, no page is opened.
            var device = DeviceList.FirstOrDefault(d => d.SerialNumber == serial);
            if (device != null)
            {
                await Open(() => new FullScreenPage(device, Preferences));
            }
        }
    }
}
