/*
 * Shows a device's CO2 calibration and lets the user start or stop it over BLE. Device
 * PropertyChanged events drive the progress fraction, a localized time-left text and the
 * Calibrating/Error flags, and CanStart is re-raised when status or connection changes. BindEvents
 * must run to receive those updates and may request a fresh calibration date; UnBindEvents
 * detaches the handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.Logger;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.ViewModels
{
	public class DeviceCalibrationViewModel : BaseViewModel
	{
		private IBLEService BLEService { get; set; }

		Device device;
		public Device Device
		{
			get => device;
			set => SetProperty(ref device, value);
		}

		string timeLeftText;
		public string TimeLeftText
		{
			get => timeLeftText;
			set => SetProperty(ref timeLeftText, value);
		}

		bool calibrating;
		public bool Calibrating
		{
			get => calibrating;
			// When calibration turns on, the next read time is set to now and the calibration date
			// is requested again, so the countdown updates while the device changes state. This
			// uses Device and BLEService, so both must be set first.
			set => SetProperty(ref calibrating, value, () =>
			{
				if(value)
				{
					// Force an update on the calibration countdown while waiting for the device to switch states
					Device.NextCalibrationRead = DateTime.Now;
					BLEService.UpdateCalibrationDate(Device);
				}
			});
		}

		bool calibrationError;
		public bool CalibrationError
		{
			get => calibrationError;
			set => SetProperty(ref calibrationError, value);
		}

		float calibrationProgress;
		public float CalibrationProgress
		{
			get => calibrationProgress;
			set => SetProperty(ref calibrationProgress, value);
		}

		string navigationTitle;
		public string NavigationTitle
		{
			get => navigationTitle;
			set => SetProperty(ref navigationTitle, value);
		}

		string dialogTitle;
		public string DialogTitle
		{
			get => dialogTitle;
			set => SetProperty(ref dialogTitle, value);
		}

		public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

		string errorMessage;
		public string ErrorMessage
		{
			get => errorMessage;
			set => SetProperty(ref errorMessage, value, () =>
			{
				OnPropertyChanged(nameof(HasError));
			});
		}

		/// <summary>
		/// Re-raised whenever CalibrationStatus or ConnectionStatus changes.
		/// </summary>
		public bool CanStart
			=> !Calibrating && Device.CanConnect();

		public Command RefreshSettingsCommand { get; set; }
		public ObservableCollection<object> HackList { get; set; }

		public DeviceCalibrationViewModel(Device device, IBLEService bleService)
		{
			AppLogger.LogPageOpen("Calibration");
			BLEService = bleService;
			// Device and BLEService are set before Calibrating, whose setter uses both.
			Device = device;
			// The page draws its whole content as the single row of this list.
			HackList = new ObservableCollection<object> { device };
			DialogTitle = Translate["calibration"];
			Calibrating = device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;
			CalibrationError = device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE;
			// Device progress is a percentage; e.g. 45 becomes 0.45.
			CalibrationProgress = device.ManualCalibrationProgress / 100f;
		}

		public void StartCalibration()
		{
			BLEService.StartCalibration(Device);
			AppLogger.LogCalibration("Starting calibration");
		}

		public void StopCalibration()
		{
			BLEService.StopCalibration(Device);
			AppLogger.LogCalibration("Stopping calibration");
		}

		public void BindEvents()
		{
			// Bind BLE-Service data
			Device.PropertyChanged += Device_PropertyChanged;

			// If the next calibration read is due soon, force refresh it
			if (Device.NextCalibrationRead < DateTime.Now.AddMinutes(20))
				BLEService.UpdateCalibrationDate(Device);

		}

		void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
                case nameof(Device.ManualCalibrationProgress):
					CalibrationProgress = Device.ManualCalibrationProgress / 100f;
					TimeSpan timeLeft = Device.CalibrationTimeLeft;

					// Uses the minutes component of the TimeSpan: 3 min 20 s shows 3 minutes, and
					// 0 min 40 s shows 40 seconds.
					if (timeLeft.Minutes > 0)
						TimeLeftText = Translate["timeLeftMinutes"].Replace("[0]", timeLeft.Minutes.ToString());
					else
						TimeLeftText = Translate["timeLeftSeconds"].Replace("[0]", timeLeft.Seconds.ToString());
					break;
                case nameof(Device.CalibrationStatus):
					Calibrating = Device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;
					CalibrationError = Device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE;

					OnPropertyChanged(nameof(CanStart));
					break;
                case nameof(Device.ConnectionStatus):
					OnPropertyChanged(nameof(CanStart));
					break;
				default:
					break;
			}
		}

		public void UnBindEvents()
		{
			Device.PropertyChanged -= Device_PropertyChanged;
		}
	}
}
