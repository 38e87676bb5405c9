/*
 * Lets the user choose how a device signals its CO2 level, either the standard scheme or custom
 * yellow and red thresholds, and sends that choice over BLE. The page edits local copies of the
 * device's mode and levels, and the device's PropertyChanged events copy device updates back into
 * them while BindEvents is active. Each edit re-evaluates CanApplyIndication, so Apply is enabled
 * only for valid changes. WriteIndication picks a BLE call by firmware version, and AfterWrite
 * shows a toast when the device reports back.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ZalsaRio.Models;
using ZalsaRio.Services.Logger;
using ZalsaRio.Services;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.ViewModels
{
	public class CO2IndicationViewModel : BaseViewModel
	{
		private IBLEService BLEService { get; set; }
		private Func<string, Task> ToastMessenger;
		/// <summary>
		/// Assigned in the constructor after the initial property values are set, so the level
		/// setters check it for null.
		/// </summary>
		public Device Device { get; private set; }

		/// <summary>
		/// Holds the mode shown on the page, with ReverseCustom always shown as Custom.
		/// </summary>
		private Co2LevelIndication cO2LevelIndication;
		public Co2LevelIndication CO2LevelIndication {
            get => cO2LevelIndication;
            set
            {
                SetProperty(ref cO2LevelIndication, value, () =>
                {
                    RaiseCanApplyChanged();
                });
            }
        }

		private int cO2CustomLevelYellow;
		public int CO2CustomLevelYellow {
            get => cO2CustomLevelYellow;
            set
            {
                SetProperty(ref cO2CustomLevelYellow, value, () =>
                {
                    OnPropertyChanged(nameof(ValidCustomLevels));
                    RaiseCanApplyChanged();

                    // Update corresponding value (if possible) for realtime preview within main page
                    if (Device != null && Device.CO2LevelIndication == Co2LevelIndication.Standard)
						Device.CO2CustomLevelYellow = value;
                });
            }
        }

        private int cO2CustomLevelRed;
		public int CO2CustomLevelRed {
            get => cO2CustomLevelRed;
            set
            {
                SetProperty(ref cO2CustomLevelRed, value, () =>
                {
                    OnPropertyChanged(nameof(ValidCustomLevels));
                    RaiseCanApplyChanged();

                    // Update corresponding value (if possible) for realtime preview within main page
                    if(Device != null && Device.CO2LevelIndication == Co2LevelIndication.Standard)
						Device.CO2CustomLevelRed = value;
                });
            }
        }

		/// <summary>
		/// Both levels must fall within MIN_CO2_CUSTOM..MAX_CO2_CUSTOM and differ; their order is
		/// not checked, so yellow may be above red, while equal values such as 1000/1000 fail.
		/// </summary>
		public bool ValidCustomLevels =>
			CO2CustomLevelYellow >= Constants.MIN_CO2_CUSTOM &&
			CO2CustomLevelYellow <= Constants.MAX_CO2_CUSTOM &&
			CO2CustomLevelRed >= Constants.MIN_CO2_CUSTOM &&
			CO2CustomLevelRed <= Constants.MAX_CO2_CUSTOM &&
			CO2CustomLevelYellow != CO2CustomLevelRed;

		public string CustomRangeMsg { get; private set; }
		public new IAsyncCommand ClosePage { get; private set; }
		public new Command<Co2LevelIndication> ChangeIndication { get; private set; }
		public IAsyncCommand ApplyIndication { get; private set; }

		public CO2IndicationViewModel(INavigation navigation, Device device, IBLEService bleService, Func<string, Task> toaster)
		{
			AppLogger.LogPageOpen("CO2Indication");

			// ReverseCustom is shown as Custom, so a device in ReverseCustom mode can be applied
			// as Custom.
			CO2LevelIndication = device.CO2LevelIndication == Co2LevelIndication.ReverseCustom ? Co2LevelIndication.Custom : device.CO2LevelIndication;
			CO2CustomLevelYellow = device.CO2CustomLevelYellow;
			CO2CustomLevelRed = device.CO2CustomLevelRed;

			Navigation = navigation;
			Device = device;
			BLEService = bleService;
			ToastMessenger = toaster;

			ClosePage = new AsyncCommand(DoClosePage);

			// Changing the mode only updates the local selection; nothing is sent until
			// ApplyIndication runs.
			ChangeIndication = new Command<Co2LevelIndication>((Co2LevelIndication mode) =>
			{
				SetIndication(mode);
			}, (_) => NotBusy());

			// CustomRangeMsg shows the same MIN/MAX constants that ValidCustomLevels checks.
			CustomRangeMsg = Translate["valueMustBeBetween"]
				.Replace("[0]", Constants.MIN_CO2_CUSTOM.ToString())
				.Replace("[1]", Constants.MAX_CO2_CUSTOM.ToString());

			ApplyIndication = new AsyncCommand(WriteIndication,
				() => CanApplyIndication && NotBusy());
		}

		void SetIndication(Co2LevelIndication indication)
		{
			try {
				SetBusy();
				CO2LevelIndication = indication;
			} finally {
				ClearBusy();
				RaiseCanApplyChanged();
			}
		}

        void RaiseCanApplyChanged()
        {
            // ApplyIndication is still null while the constructor sets the initial values, hence
            // the null-conditional call.
            ApplyIndication?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanApplyIndication));
        }

        /// <summary>
        /// True only when applying would change something. Standard is applicable only if the
        /// device is not already Standard. Custom needs valid levels and either a device in
        /// Standard mode or a level that differs from the device's; e.g. device Custom 800/1200 and
        /// page Custom 800/1200 gives false, while page 900/1200 gives true.
        /// </summary>
        public bool CanApplyIndication
        {
            get
            {
                if (CO2LevelIndication == Co2LevelIndication.Standard)
                {
                    return Device.CO2LevelIndication != Co2LevelIndication.Standard;
                }
                else
                {
                    return ValidCustomLevels && (
                        Device.CO2LevelIndication == Co2LevelIndication.Standard ||
                        CO2CustomLevelYellow != Device.CO2CustomLevelYellow ||
                        CO2CustomLevelRed != Device.CO2CustomLevelRed);
                }
            }
        }

		async Task WriteIndication()
		{
			try
			{
				SetBusy();

				// From firmware 0.4.1 the mode is sent together with an optional zone array; older
				// firmware gets only the mode, so custom levels are not written there.
				if (Device.Firmware.AtLeast("0.4.1"))
				{
					if (CO2LevelIndication == Co2LevelIndication.Standard)
					{
						// Standard is sent only when the device is in another mode; it carries no
						// zones.
						if(Device.CO2LevelIndication != CO2LevelIndication)
						{
							BLEService.SetCo2Mode(Device, CO2LevelIndication, null, (success) =>
							{
								AfterWrite(parameter: "CO2LevelIndication", success);
							});

							AppLogger.LogDeviceSettings("Setting CO2 mode to: " + CO2LevelIndication.ToString());
						}
					}
					else
					{
						// Four zones in this order: standard yellow, standard red, custom yellow,
						// custom red. This branch sends even when the mode is unchanged, so edited
						// levels reach the device.
						var zones = new uint[] {
							(uint)Constants.STANDARD_CO2_YELLOW,
							(uint)Constants.STANDARD_CO2_RED,
							(uint)CO2CustomLevelYellow,
							(uint)CO2CustomLevelRed
						};

						// The result arrives later through the callback; this call is not awaited,
						// so busy is cleared and the page closes without waiting for it.
						BLEService.SetCo2Mode(Device, CO2LevelIndication, zones, (success) =>
						{
							AfterWrite(parameter: "CO2LevelIndication", success);
						});

						AppLogger.LogDeviceSettings("Setting CO2 mode to: " + CO2LevelIndication.ToString());
					}
				}
				else
				{
					if (Device.CO2LevelIndication != CO2LevelIndication)
					{
						// Older firmware overload with no zone argument.
						BLEService.SetCo2Mode(Device, CO2LevelIndication, (success) =>
						{
							AfterWrite(parameter: "CO2LevelIndication", success);
						});

						AppLogger.LogDeviceSettings("Setting CO2 mode to: " + CO2LevelIndication.ToString());
					}
				}
			}
			finally
			{
				ClearBusy();
			}

			// Using toaster to display settings confirm, then return to last page
			await DoClosePage();
		}

		/// <summary>
		/// Pair each call with UnBindEvents; every call adds another handler.
		/// </summary>
		public void BindEvents()
		{
			// Bind BLE-Service data
			Device.PropertyChanged += Device_PropertyChanged;
		}

		public void UnBindEvents()
		{
			// Unbind BLE-Service data
			Device.PropertyChanged -= Device_PropertyChanged;
		}

		void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
                // Device changes overwrite local edits; ReverseCustom is again shown as Custom.
                case nameof(Device.CO2LevelIndication):
					CO2LevelIndication = Device.CO2LevelIndication;
					CO2LevelIndication = Device.CO2LevelIndication == Co2LevelIndication.ReverseCustom ? Co2LevelIndication.Custom : Device.CO2LevelIndication;
					break;
                case nameof(Device.CO2CustomLevelYellow):
					CO2CustomLevelYellow = Device.CO2CustomLevelYellow;
					break;
                case nameof(Device.CO2CustomLevelRed):
					CO2CustomLevelRed = Device.CO2CustomLevelRed;
					break;
			}
		}

		/// <summary>
		/// The parameter name picks the toast text; a name not listed shows no toast.
		/// </summary>
		void AfterWrite(string parameter, bool success)
		{
			IsBusy = false;

			if (success)
			{
				switch (parameter)
				{
					case "CO2LevelIndication":
						DependencyService.Get<ZalsaRio.Services.UIAddons.Toast>()
							.Show(Translate["succededToSetCo2Mode"], "Info");
						break;
				}
			}
			else
			{
				switch (parameter)
				{
					case "CO2LevelIndication":
						DependencyService.Get<ZalsaRio.Services.UIAddons.Toast>()
							.Show(Translate["failedToSetCo2Mode"], "Error");
						break;
				}
			}
		}
	}
}
