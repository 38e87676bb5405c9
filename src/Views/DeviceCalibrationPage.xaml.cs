/*
 * Code-behind for a calibration page. It registers the row template before the XAML loads, binds a
 * view model built from a device and BLE service, and passes user actions to it: the start popup,
 * confirming a start, and cancelling after a prompt. View-model events are bound while the page is
 * shown and unbound when it disappears. Size changes switch the background, box size and status
 * bar between portrait and landscape, skipping a size equal to the last one seen.
 */
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using Plugin.BluetoothLE;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceCalibrationPage : ContentPage
    {
        DeviceCalibrationViewModel viewModel;
        ScreenSize previousScreen = new ScreenSize(0, 0);
        public DeviceCalibrationPage()
        {
            // Must run before InitializeComponent, since the XAML needs the resource to exist when
            // it loads.
            AddItemTemplate();
            InitializeComponent();
            // Uses a new device with default preferences and no BLE service, and sets no Title.
            BindingContext = viewModel = new DeviceCalibrationViewModel(new ZalsaRio.Models.Device(new Models.Preferences()), null);
        }
        public DeviceCalibrationPage(ZalsaRio.Models.Device device, IBLEService bleService)
        {
            AddItemTemplate();
            InitializeComponent();
            BindingContext = viewModel = new DeviceCalibrationViewModel(device, bleService);
            Title = viewModel.Translate["calibration"];

        }

        private sealed partial class CalibrationCellTemplate
        {
            internal object[] parentValues;
            internal DeviceCalibrationPage root;
        }

        /// <summary>
        /// The list's row template, which the XAML looks up while it loads.
        /// </summary>
        private void AddItemTemplate()
        {
            // Each row from the factory gets its own helper holding a back-reference to this page.
            // The key must match the name the XAML uses.
            Resources.Add("itemTemplateltCh4", new DataTemplate(() => new CalibrationCellTemplate { root = this, parentValues = new object[] { this } }.LoadDataTemplate()));
        }

        private void ShowStartCalibrationPopup(object sender, EventArgs e)
        {
            // When CanStart is false, the tap does nothing.
            if (viewModel.CanStart)
            {
                popupStartCalibration.IsVisible = true;
            }
        }

        private async void CancelCalibration(object sender, EventArgs e)
        {
            var answer = await DisplayAlert(viewModel.Translate["calibrate"], viewModel.Translate["calibrateCancelMessage"], viewModel.Translate["calibrateStop"], viewModel.Translate["calibrateContinue"]);
            // DisplayAlert returns true for the accept button ("calibrateStop"), so true means
            // stop.
            if (answer)
            {
                viewModel.StopCalibration();
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Paired with UnBindEvents in OnDisappearing, so handlers are attached only while the
            // page is visible.
            viewModel.BindEvents();
        }
        protected override void OnDisappearing()
        {
            viewModel.UnBindEvents();
            base.OnDisappearing();
        }
        private async void OnTapGestureBackTapped(object sender, EventArgs args)
        {
            await Navigation.PopAsync();
        }

        private void Startcalibration_Clicked(object sender, EventArgs e)
        {
            // Expects ItemsSource to be a non-empty IList<object>, because the list is reset to
            // its first row before calibration starts.
            var ds = ItemsListView.ItemsSource as System.Collections.Generic.IList<object>;
            ItemsListView.ScrollTo(ds[0], ScrollToPosition.Start, false);
            viewModel.StartCalibration();
            popupStartCalibration.IsVisible = false;
        }

        private void Cancel_Clicked(object sender, EventArgs e)
        {
            popupStartCalibration.IsVisible = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Returns early in the designer, so the status-bar service is not looked up.
            if (Xamarin.Forms.DesignMode.IsDesignModeEnabled)
                return;

            var screen = new ScreenSize(width, height);

            // Turning from 400x800 to 800x400 passes this check, while a repeated allocation of
            // 800x400 returns here.
            if (this.previousScreen == screen)
                return;
            this.previousScreen = screen;
            // Landscape gives a white background, a 470x250 box and a hidden status bar; portrait
            // gives teal, 370x360 and a visible status bar.
            CalibrationPageReference.BackgroundColor = screen.Landscape ? Color.FromHex("#FFFFFF") : Color.FromHex("#2D9397");
            stcCalibration.HeightRequest = screen.Landscape ? 250 : 360;
            stcCalibration.WidthRequest = screen.Landscape ? 470 : 370;
            var mgr = Xamarin.Forms.DependencyService.Get<IStatusBarStyleManager>();
            if (screen.Landscape)
            {
                mgr.HideStatusBar();
            }
            else
            {
                mgr.ShowStatusBar();
            }

        }
    }

}
