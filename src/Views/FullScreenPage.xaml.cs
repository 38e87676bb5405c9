/*
 * Shows a full-screen page backed by a view model that receives the page's navigation, the device
 * and the preferences. On each new size it stores the screen size and derives Co2FontSize from
 * width, height and orientation. It also applies the color scheme's background and, on Android,
 * the status bar color and visibility. On appearing it applies the keep-screen-on preference, and
 * the back button clears the stored full-screen serial.
 */
using System;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FullScreenPage : ContentPage
    {
        FullScreenViewModel viewModel;

        public FullScreenPage(Models.Device device, Models.Preferences preferences)
        {
            // The binding context is set before InitializeComponent so XAML bindings resolve
            // against the view model from the start.
            BindingContext = viewModel = new FullScreenViewModel(Navigation, device, preferences);
            InitializeComponent();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (DesignMode.IsDesignModeEnabled) return;

            var screenSize = new ScreenSize(width, height);
            // A size equal to the stored one returns early, so repeated allocations redo no layout
            // or color work.
            if (viewModel.Screen == screenSize) return;

            viewModel.Screen = screenSize;

            // The smaller of two limits wins: landscape 800x400 gives 400*0.46/1.2 ≈ 153.3 and
            // 800*0.625*0.385 = 192.5, so the font size is 153.3.
            var maxFontHeight = height*(screenSize.Landscape? 0.46:0.24)/1.2;
            var maxFontWidth = width * (screenSize.Landscape ? 0.625 : 1) * 0.385;
            viewModel.Co2FontSize = Math.Min(maxFontHeight, maxFontWidth);

            var colorScheme = new ColorSchemeColor();
            pageFull.BackgroundColor = (Color)colorScheme.Convert(viewModel.Preferences.ColorScheme, typeof(Color), "Background", null);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                {
                var statusBarManager = DependencyService.Get<IStatusBarStyleManager>();
                statusBarManager.SetStatusBarColor((Color)colorScheme.Convert(viewModel.Preferences.ColorScheme, typeof(Color), "StatusBar", null));
                if (screenSize.Landscape)
                    statusBarManager.HideStatusBar();
                else
                    statusBarManager.ShowStatusBar();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A thrown exception is caught and ignored, so a failure to set the flag does not
            // escape the callback.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    DeviceDisplay.KeepScreenOn = viewModel.Preferences.KeepScreenOn;
                }
                catch (Exception)
                {
                }
            });
        }

        protected override bool OnBackButtonPressed()
        {
            viewModel.Preferences.FullScreenSerial = "";

            return base.OnBackButtonPressed();
        }
    }
}
