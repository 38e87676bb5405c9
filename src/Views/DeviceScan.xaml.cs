/*
 * Lists nearby sensors and pairs the one the user taps. The scan runs from OnAppearing to
 * OnDisappearing. A tap pauses the scan and pairs under a progress dialog. On failure it shows an
 * alert and resumes the scan; when the firmware is marked unsupported it opens the update popup;
 * otherwise it adds the sensor. deviceToUpgrade carries the tapped sensor from the tap to the
 * popup's update button, and both popup buttons hide the popup and resume the scan.
 */
using System;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceScan : ContentPage
    {
        private sealed partial class DeviceCellTemplate
        {
            internal object[] parentValues;
        }

        private readonly DeviceScanViewModel viewModel;
        private readonly IBLEService bleService;
        private Models.Device deviceToUpgrade;

        public DeviceScan(DeviceList deviceList, IBLEService bleService, Preferences preferences)
        {
            InitializeComponent();
            this.bleService = bleService;
            // Each row is drawn by DeviceCellTemplate.
            ItemsListView.ItemTemplate = new DataTemplate(() => new DeviceCellTemplate { parentValues = new object[] { this } }.LoadDataTemplate());
            BindingContext = viewModel = new DeviceScanViewModel(Navigation, deviceList, bleService, preferences);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.StartDeviceScan();
        }

        protected override void OnDisappearing()
        {
            viewModel.StopDeviceScan();
            base.OnDisappearing();
        }

        /// <summary>
        /// Pairs the tapped sensor and adds it to My devices; a sensor whose firmware is not
        /// supported offers the firmware update instead.
        /// </summary>
        private async void OnItemSelected(object sender, ItemTappedEventArgs e)
        {
            // Clears the selection the tap made, so no row stays selected.
            ItemsListView.SelectedItem = null;
            // The tap is ignored while a pairing is busy, or when the row is not a device.
            if (!(e.Item is Models.Device device) || viewModel.IsPairBusy)
                return;

            viewModel.PauseDeviceScan();
            bool paired;
            // The progress dialog is disposed as soon as pairing finishes, whatever the result, so
            // it is gone before any alert or popup shows.
            using (var progress = UserDialogs.Instance.Progress(viewModel.Translate["pairingSensor"], null, null, true, MaskType.Black))
            {
                paired = await viewModel.PairDevice(device, progress);
            }

            if (!paired)
            {
                await DisplayAlert(device.DisplayText, viewModel.Translate["pairingFailed"], viewModel.Translate["ok"]);
                viewModel.ResumeDeviceScan();
            }
            else if (device.FirmwareSupported == false)
            {
                deviceToUpgrade = device;
                txtTitleName.FormattedText.Spans[0].Text = device.DisplayText;
                popupUpdateView.IsVisible = true;
            }
            else
            {
                // The scan stays paused after a successful add.
                await viewModel.AddPairDevice(device);
            }
        }

        private async void TapGestureRecognizer_Update(object sender, EventArgs e)
        {
            popupUpdateView.IsVisible = false;
            await FirmwareUpgradePage.PerformUpgrade(deviceToUpgrade, bleService);
            viewModel.ResumeDeviceScan();
        }

        private void TapGestureRecognizer_Cancel(object sender, EventArgs e)
        {
            popupUpdateView.IsVisible = false;
            viewModel.ResumeDeviceScan();
        }
    }
}
