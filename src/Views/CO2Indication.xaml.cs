/*
 * Shows a CO2 indication page whose bindings go through a view model built from the navigation, an
 * optional device and BLE service, and a toast callback. The page attaches the view model's events
 * while it is visible and detaches them when it leaves. When its size changes, it recolours the
 * page and hides the status bar in landscape or shows it in portrait.
 */
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using System;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CO2Indication : ContentPage
    {
        private readonly CO2IndicationViewModel viewModel;
        private ScreenSize previousScreen;

        public CO2Indication()
        {
            previousScreen = new ScreenSize(0, 0);
            BindingContext = viewModel = new CO2IndicationViewModel(Navigation, null, null, null);
            InitializeComponent();
        }

        public CO2Indication(Models.Device device, IBLEService bleService)
        {
            previousScreen = new ScreenSize(0, 0);
            // Messages from the view model appear as toasts lasting 3000 milliseconds.
            BindingContext = viewModel = new CO2IndicationViewModel(Navigation, device, bleService, async (string msg) => await this.DisplayToastAsync(msg, 3000));
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.BindEvents();
        }

        protected override void OnDisappearing()
        {
            // Events are detached before the base call, which mirrors the order used in
            // OnAppearing.
            viewModel.UnBindEvents();
            base.OnDisappearing();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (DesignMode.IsDesignModeEnabled == true)
            {
                return;
            }

            var size = new ScreenSize(width, height);

            // A repeated size returns early, so styling runs only once per distinct size.
            if (previousScreen == size)
            {
                return;
            }
            previousScreen = size;

            pageCO2Indication.BackgroundColor = size.Landscape
                ? Color.FromHex("#FFFFFF")
                : Color.FromHex("#2D9397");
            // The status bar control comes from the platform-specific service registered with
            // DependencyService.
            var manager = DependencyService.Get<IStatusBarStyleManager>();
            if (size.Landscape)
            {
                manager.HideStatusBar();
            }
            else
            {
                manager.ShowStatusBar();
            }
        }
    }
}
