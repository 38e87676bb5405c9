/*
 * Shows a firmware upgrade page for one sensor and runs the upgrade through
 * FirmwareUpgradeViewModel. The upgrade starts either when the user taps upgrade or, through
 * PerformUpgrade, as soon as the page has been pushed modally and refreshed. The view model's
 * events are bound while the page is visible and unbound when it goes. After an upgrade, a success
 * text goes to ProgressMessage, or the failure text with the returned error code goes to
 * ErrorMessage.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;

namespace ZalsaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirmwareUpgradePage : ContentPage
    {
        private readonly FirmwareUpgradeViewModel viewModel;

        /// <summary>
        /// Opened from the sensor's settings; the user starts the upgrade.
        /// </summary>
        public FirmwareUpgradePage(Models.Device device, IBLEService bleService)
        {
            InitializeComponent();
            BindingContext = viewModel = new FirmwareUpgradeViewModel(device, bleService);
        }

        /// <summary>
        /// Opens the page modally for a sensor that must be upgraded or recovered, and runs the
        /// upgrade at once.
        /// </summary>
        public static async Task PerformUpgrade(Models.Device device, IBLEService bleService)
        {
            var page = new FirmwareUpgradePage(device, bleService);
            // Set before the push so that OnAppearing skips its own refresh; PerformUpgrade awaits
            // Refresh itself, which keeps the upgrade from starting before the refresh has
            // finished.
            page.viewModel.ForcedUpgrade = true;
            await Application.Current.MainPage.Navigation.PushModalAsync(page);
            await page.viewModel.Refresh();
            // When the refresh leaves CanStartUpgrade false, no upgrade runs and the modal page
            // stays open until the user closes it.
            if (page.viewModel.CanStartUpgrade)
                await page.RunUpgrade();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.BindEvents();
            if (!viewModel.ForcedUpgrade)
                viewModel.RefreshCommand.Execute(null);
        }

        protected override void OnDisappearing()
        {
            viewModel.UnBindEvents();
            base.OnDisappearing();
        }

        private async Task RunUpgrade()
        {
            var errorCode = await viewModel.Upgrade();
            // A null error code from Upgrade means the upgrade succeeded.
            if (errorCode == null)
                viewModel.ProgressMessage = viewModel.Translate["fwUpgradeSuccess"];
            else
                viewModel.ErrorMessage = $"{viewModel.Translate["fwUpgradeFailed"]}: {errorCode}";
        }

        private async void OnUpgradeClicked(object sender, EventArgs e)
        {
            if (viewModel.CanStartUpgrade)
                await RunUpgrade();
        }

        private async void OnCloseClicked(object sender, EventArgs e)
        {
            // The page can be opened modally (PerformUpgrade) or pushed normally (from settings),
            // so it pops the modal stack only when it is the top modal page.
            if (Navigation.ModalStack.Count > 0 && Navigation.ModalStack[Navigation.ModalStack.Count - 1] == this)
                await Navigation.PopModalAsync();
            else
                await Navigation.PopAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // No way back while the sensor is being written.
            return viewModel.DFUIsBusy || base.OnBackButtonPressed();
        }
    }
}
