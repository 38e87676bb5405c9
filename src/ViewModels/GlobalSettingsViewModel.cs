/*
 * View model for the preferences page. Its commands write the chosen language, units, color scheme
 * and report setting straight onto the Preferences instance passed in. The same instance is handed
 * to the device scan page. The page also navigates to the about page and to device scanning, and
 * it marks itself busy while each push runs.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using ZalsaRio.Models;
using ZalsaRio.Services.Logger;
using ZalsaRio.Services;
using ZalsaRio.Views;

namespace ZalsaRio.ViewModels
{
    public class GlobalSettingsViewModel : BaseViewModel
    {
        public Preferences Preferences { get; private set; }
        public DeviceList DeviceList { get; private set; }
        IBLEService BleService { get;  set; }

        public IAsyncCommand ClosePage { get; private set; }
        public IAsyncCommand ShowAboutPage { get; private set; }
        public IAsyncCommand AddMyDevice { get; private set; }
        

        public ICommand ChangeLanguage
        {
            // Each read of the property builds a new Command, and its parameter is written onto
            // the shared Preferences.
            get { return new Command<Language>((language) => { Preferences.Language = language; }); }
        }

        public ICommand ChangeTemperature
        {
            get { return new Command<TemperatureUnit>((unit) => { Preferences.Temperature = unit; }); }
        }

        public ICommand ChangePressure
        {
            get { return new Command<PressureUnit>((unit) => { Preferences.Pressure = unit; }); }
        }

        public ICommand ChangeColorScheme
        {
            get { return new Command<ColorScheme>((scheme) => { Preferences.ColorScheme = scheme; }); }
        }

        public ICommand ToggleAppCenterReports
        {
            // AllowSend switches to ForbidSend, and any other status becomes AllowSend.
            get { return new Command( ( ) => { Preferences.DebuggingInfoSend = Preferences.DebuggingInfoSend == Database.DebuggingInfoSendStatus.AllowSend ? Database.DebuggingInfoSendStatus.ForbidSend : Database.DebuggingInfoSendStatus.AllowSend; }); }
        }


        public GlobalSettingsViewModel(INavigation navigation, 
                           DeviceList deviceList, IBLEService bleService, Preferences preferences)
        {
          
            AppLogger.LogPageOpen("Preferences");
            Navigation = navigation;
            DeviceList = deviceList;
            BleService = bleService;
            Preferences = preferences;
            ShowAboutPage = new AsyncCommand(NavigateToAbout);
            ClosePage = new AsyncCommand(DoClosePage);
            AddMyDevice = new AsyncCommand(NavigateToDeviceScan);
        }


        async Task NavigateToAbout()
        {
            try
            {
                // ClearBusy runs in finally, so the busy flag resets even if the push throws.
                SetBusy();
                await Navigation.PushAsync(new AboutPage());
            }
            finally
            {
                ClearBusy();
            }
        }



        async Task NavigateToDeviceScan()
        {
            try
            {
                SetBusy();
                await Navigation.PushAsync(new DeviceScan(DeviceList, BleService, Preferences));
                // After the push, the scan page sits at Count-1 and the page below it is removed.
                // For example, [Main, Settings] becomes [Main, Settings, DeviceScan] and then
                // [Main, DeviceScan], so going back skips this page.
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count-2]);
            }
            finally
            {
                ClearBusy();
            }
        }
    }
}
