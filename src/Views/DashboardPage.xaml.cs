/*
 * Code-behind for the dashboard page: it builds a DashboardViewModel, binds it, and supplies the
 * command that runs when a device's settings are tapped. Devices in DFU mode, or whose firmware is
 * not marked supported, get an action sheet that offers recovery or upgrade, removal from the
 * list, or cancel. All other devices open DeviceSettingsPage. On appearing, the page applies the
 * screen and logging preferences, asks for location permission if needed, enters fullscreen and
 * starts scheduling. OnSizeAllocated sizes the header scroll area and shows or hides the status
 * bar by orientation.
 */
using Plugin.BluetoothLE;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DashboardPage : ContentPage
	{
		public ViewModels.DashboardViewModel viewModel;
		Services.IBLEService BleService;
		Database.DebuggingInfoSendStatus status;

		/// <summary>
		/// Builds a view model over a one-item list with a device named "test", passing null for
		/// the BLE service and preferences.
		/// </summary>
		public DashboardPage()
		{
			InitializeComponent();
			var dl = new Models.DeviceList();
			dl.Add(new Models.Device(new Models.Preferences()){Name = "test"});
			viewModel = new ViewModels.DashboardViewModel(Navigation, dl, null, null);
			this.BindingContext = viewModel;
		}

		public DashboardPage(Models.DeviceList deviceList, Services.IBLEService bleService, Models.Preferences preferences)
		{
			this.InitializeComponent();
			this.BleService = bleService;

			viewModel = new ViewModels.DashboardViewModel(Navigation, deviceList, bleService, preferences);
			viewModel.OnDeviceSettingsTapped = new Command(
				async (ob) =>
				{
					// Taps are dropped while an earlier tap is still being handled.
					if (this.IsBusy)
						return;
					this.IsBusy = true;
					Models.Device device = (Models.Device)ob;

					// Any FirmwareSupported value other than true takes this branch.
					if (device.IsInDFUMode || device.FirmwareSupported != true)
					{
						List<string> actions = new List<string>();
						string actiontext;
						string message;
						if (device.IsInDFUMode)
						{
							message = $"{device.DisplayText}: {viewModel.Translate["dfuRecoverMessageShort"]}";
							actiontext = viewModel.Translate["dfuStartRecovery"];
						}
						else
						{
							message = $"{device.DisplayText}: {viewModel.Translate["deviceUnsupportedAPIshort"]}";
							actiontext = viewModel.Translate["startUpgrade"];
						}

						// Recovery or upgrade is offered only when the device can connect;
						// otherwise the sheet holds just remove and cancel.
						if (device.CanConnect())
						{
							actions.Add(actiontext);
						}

						actions.Add(viewModel.Translate["removeFromMyDevicesPrompt"]);
						actions.Add(viewModel.Translate["cancel"]);
							
						// The busy flag is cleared before the sheet is awaited, so it only covers
						// the setup of this branch.
						this.IsBusy = false;
						string action = await this.DisplayActionSheet(message, null, null, actions.ToArray());
						// The choice is matched by comparing the returned text with the translated
						// labels; cancel or a dismissed sheet matches neither and does nothing.
						if (action == actiontext)
						{
							var result = await this.DisplayAlert(actiontext, viewModel.Translate["upgradeMessage"], viewModel.Translate["upgradeAccept"], viewModel.Translate["cancel"]);
							if (result)
							{
								await FirmwareUpgradePage.PerformUpgrade(device, bleService);
							}
						}
						else if (action == viewModel.Translate["removeFromMyDevicesPrompt"])
						{
							var result = await this.DisplayAlert(device.DisplayText, viewModel.Translate["removeFromMyDevicesPrompt"], viewModel.Translate["accept"], viewModel.Translate["cancel"]);
							if (result)
							{
								viewModel.DeviceList.Remove(device);
							}
						}
					}
					else
					{
						// IsBusy stays set until the navigation push completes.
						await Navigation.PushAsync(new DeviceSettingsPage(device, viewModel.DeviceList, bleService));
						this.IsBusy = false;
					}
				});

			this.BindingContext = viewModel;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Each step has its own try block, so a failure in one does not skip the later ones,
			// and exceptions are swallowed. StartScheduling below runs at once, without waiting
			// for this queued work.
			Device.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					DeviceDisplay.KeepScreenOn = viewModel.Preferences.KeepScreenOn;
					status = viewModel.Preferences.DebuggingInfoSend;
					if (status == Database.DebuggingInfoSendStatus.AllowSend)
					{
						await Services.Logger.AppLogger.Enable();
					}
					else
					{
						await Services.Logger.AppLogger.Disable();
					}
				}
				catch (Exception)
				{
				}

				try
				{
					Plugin.Permissions.Abstractions.Permission[] permissions = new Plugin.Permissions.Abstractions.Permission[] { Plugin.Permissions.Abstractions.Permission.Location };
					var locationStatus = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);
					if (locationStatus != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
					{
						// The rationale alert is shown before the system request, and only when
						// the permission plugin reports one is due.
						if (await Plugin.Permissions.CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Location))
						{
							await Application.Current.MainPage.DisplayAlert(viewModel.Translate["appPermissionsRequiredTitle"], viewModel.Translate["appPermissionsRequiredMessage"], viewModel.Translate["ok"]);
						}

						var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(permissions);
						if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Location))
							locationStatus = results[Plugin.Permissions.Abstractions.Permission.Location];
					}
				}
				catch (Exception)
				{
				}

				try
				{
					await viewModel.StartFullscreen();
				}
				catch (Exception)
				{
				}
			});

			viewModel.StartScheduling();
		}

		protected override void OnDisappearing()
		{
			// KeepScreenOn is reset here because OnAppearing sets it from the preference.
			DeviceDisplay.KeepScreenOn = false; //always reset
			base.OnDisappearing();
		}

		void OnOpenBluetoothSettings(object sender, EventArgs e)
		{
			if (CrossBleAdapter.Current.CanOpenSettings())
				CrossBleAdapter.Current.OpenSettings();
		}

		void OnOpenLocationSettings(object sender, EventArgs e)
		{
			if (CrossBleAdapter.Current.CanOpenSettings())
				CrossBleAdapter.Current.OpenSettings();
		}

		void OnItemListItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			var statusBarStyleManager = DependencyService.Get<Services.IStatusBarStyleManager>();
			// In landscape the header gets three quarters of the height plus 20. For example, a
			// height of 400 gives h = 100 and a minimum of 320. A zero or negative height falls
			// through to the fixed values.
			if (width > height) //landscape mode
			{
				double h = height / 4.0;
				if (h > 0)
				{
					scrlHeader.MinimumHeightRequest = h * 3 + 20;
				}
				else if (height > 500)
				{
					scrlHeader.MinimumHeightRequest = 400;
				}
				else
				{
					scrlHeader.MinimumHeightRequest = 300;
				}
				statusBarStyleManager.HideStatusBar();
			}
			else
			{
				// Portrait always uses a fixed 400 minimum and shows the status bar.
				scrlHeader.MinimumHeightRequest = 400;
				statusBarStyleManager.ShowStatusBar();
			}
		}
	}
}
