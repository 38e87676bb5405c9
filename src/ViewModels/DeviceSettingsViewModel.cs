/*
 * Serves one sensor's settings page. The commands and the OpenCharacteristic setter log the
 * requested value and send it through IBLEService, with AfterWrite showing a toast for the result.
 * The displayed properties read straight from Device and store nothing, and Device_PropertyChanged
 * re-raises their notifications. The page must call BindEvents to see updates and UnBindEvents to
 * detach.
 */
using System.ComponentModel;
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
    /// One sensor's settings. Each change is written to the sensor; the values shown follow what
    /// the sensor reports back.
    /// </summary>
    public class DeviceSettingsViewModel : BaseViewModel
    {
        private readonly IBLEService bleService;
        private readonly DeviceList deviceList;

        public Device Device { get; }

        public RefreshInterval MeasurementInterval => Device.MeasurementInterval;
        public BuzzerStatus BuzzerStatus => Device.BuzzerStatus;
        public BLERange BLERange => Device.BLERange;
        /// <summary>
        /// False only when the sensor reports BuzzerStatus.None; any other status counts as having
        /// a buzzer.
        /// </summary>
        public bool HasBuzzer => Device.BuzzerStatus != BuzzerStatus.None;

        /// <summary>
        /// The open characteristic (smart-home) format; switching writes it to the sensor.
        /// </summary>
        public bool OpenCharacteristic
        {
            // True only for OpenFormat; every other value reads as false.
            get => Device.OpenCharacteristic == Models.OpenCharacteristic.OpenFormat;
            set
            {
                // Writes only when the new value differs from the sensor's current one. The setter
                // stores nothing itself, so the getter keeps returning the old value until the
                // sensor's property changes and Device_PropertyChanged notifies
                // OpenCharacteristic.
                if (value != OpenCharacteristic)
                {
                    AppLogger.LogDeviceSettings("Setting open characteristic to: " + value);
                    // true maps to OpenFormat and false to Minimized.
                    bleService.SetOpenChar(Device, value ? Models.OpenCharacteristic.OpenFormat : Models.OpenCharacteristic.Minimized, AfterWrite);
                }
            }
        }

        public ICommand ChangeInterval { get; }
        public ICommand ChangeBuzzer { get; }
        public ICommand ChangeBleRange { get; }
        public ICommand OpenCO2Indication { get; }
        public ICommand OpenCalibration { get; }
        public ICommand OpenFirmware { get; }

        public DeviceSettingsViewModel(INavigation navigation, Device device, DeviceList deviceList, IBLEService bleService)
        {
            AppLogger.LogPageOpen("Device settings");
            Navigation = navigation;
            Device = device;
            this.deviceList = deviceList;
            this.bleService = bleService;
            Title = device.DisplayText;

            ChangeInterval = new Command<RefreshInterval>(interval =>
            {
                AppLogger.LogDeviceSettings("Setting measurement interval to: " + interval);
                // The interval arrives as the command parameter and is sent unchanged with the
                // shared AfterWrite callback.
                bleService.SetMeasurementInterval(Device, interval, AfterWrite);
            });
            ChangeBuzzer = new Command<BuzzerStatus>(status =>
            {
                AppLogger.LogDeviceSettings("Setting buzzer to: " + status);
                bleService.SetBuzzerType(Device, status, AfterWrite);
            });
            ChangeBleRange = new Command<BLERange>(range =>
            {
                AppLogger.LogDeviceSettings("Setting Bluetooth range to: " + range);
                bleService.SetBLERange(Device, range, AfterWrite);
            });
            OpenCO2Indication = new Command(async () => await Open(() => new CO2Indication(Device, bleService)));
            OpenCalibration = new Command(async () => await Open(() => new DeviceCalibrationPage(Device, bleService)));
            OpenFirmware = new Command(async () => await Open(() => new FirmwareUpgradePage(Device, bleService)));
        }

        /// <summary>
        /// Takes the sensor out of the list first, then pops this page.
        /// </summary>
        public async Task RemoveDevice()
        {
            deviceList.Remove(Device);
            await DoClosePage();
        }

        private void AfterWrite(bool success)
        {
            // Resolves the platform's Toast implementation and shows the translated success or
            // failure text with the kind "Info" or "Error".
            DependencyService.Get<ZalsaRio.Services.UIAddons.Toast>()
                .Show(success ? Translate["settingSaved"] : Translate["settingFailed"], success ? "Info" : "Error");
        }

        public void BindEvents()
        {
            // The subscription lets Device hold a reference to this view model until UnBindEvents
            // removes it, so each BindEvents call needs a matching UnBindEvents.
            Device.PropertyChanged += Device_PropertyChanged;
        }

        public void UnBindEvents()
        {
            Device.PropertyChanged -= Device_PropertyChanged;
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Device.MeasurementInterval):
                    OnPropertyChanged(nameof(MeasurementInterval));
                    break;
                // HasBuzzer is derived from BuzzerStatus, so both names are notified.
                case nameof(Device.BuzzerStatus):
                    OnPropertyChanged(nameof(BuzzerStatus));
                    OnPropertyChanged(nameof(HasBuzzer));
                    break;
                case nameof(Device.BLERange):
                    OnPropertyChanged(nameof(BLERange));
                    break;
                case nameof(Device.OpenCharacteristic):
                    OnPropertyChanged(nameof(OpenCharacteristic));
                    break;
                // The title is copied rather than computed, so it is set here directly; property
                // names not listed in this switch are ignored.
                case nameof(Device.DisplayText):
                    Title = Device.DisplayText;
                    break;
            }
        }
    }
}
