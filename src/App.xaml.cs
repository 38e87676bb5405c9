/*
 * Sets up the app at launch and ties the BLE service and two service-status watchers to the app's
 * lifecycle. The constructor loads preferences, the device list and translations, then shows a
 * dashboard inside a navigation page. Start and resume enable logging, set IsForeground, restart
 * the watchers and start the BLE service, while sleep stops both. The watchers share one
 * cancellation source. They send navigation back to the root when Bluetooth powers off or location
 * is disabled, and they update flags on the dashboard's view model.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.Logger;
using ZalsaRio.Views;
using I18NPortable;
using I18NPortable.JsonReader;
using Plugin.BluetoothLE;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Set to local time on each resume.
        /// </summary>
        public static DateTime LastAwake { get; set; }
        private readonly DeviceList DeviceList = DeviceList.Current;
        private readonly IBLEService bleService = BLEService.Current;
        private readonly Preferences preferences = Preferences.Current;

        public App()
        {
            InitializeComponent();

            DLToolkit.Forms.Controls.FlowListView.Init();

            // Design-time previews skip persisted data and translation setup.
            if (DesignMode.IsDesignModeEnabled is false)
            {
                preferences.Load();

                // Loads only when the list holds no devices, so existing entries are not loaded
                // again.
                if (DeviceList.Count == 0)
                {
                    DeviceList.LoadFromDb(preferences);
                }

                // Any failure here is swallowed, so the app still opens with whatever locale state
                // I18N ended up in.
                try
                {
                    // Missing keys show "?", unresolved lookups fall back to "en", and log
                    // messages are discarded.
                    I18N.Current
                        .AddLocaleReader(new JsonKvpReader(), ".json")
                        .SetNotFoundSymbol("?")
                        .SetFallbackLocale("en")
                        .SetLogger(text =>
                        {
                        })
                        .Init(GetType().GetTypeInfo().Assembly);

                    I18N.Current.Locale = preferences.Language.ToLocale();
                }
                catch (Exception)
                {
                }
            }

            // The watchers read NavigationStack[0] as this DashboardPage, so it must stay the
            // root.
            var page = new DashboardPage(DeviceList, bleService, preferences);

            MainPage = new NavigationPage(page);

        }

        protected override async void OnStart()
        {
            base.OnStart();
            // Logging is enabled before the first lifecycle entry is written.
            await AppLogger.AutoEnable();
            AppLogger.LogLifeCycleHook(nameof(OnStart) + " Starting");
            IsForeground = true;
            WatchServiceStatus();
            bleService.Start();
            AppLogger.LogLifeCycleHook(nameof(OnStart) + " Ending");
        }

        protected override void OnSleep()
        {
            AppLogger.LogLifeCycleHook(nameof(OnSleep) + " Starting");
            // Failures while stopping are swallowed so IsForeground is still cleared and the end
            // of sleep is logged.
            try
            {
                bleService.Stop();
                // Cancelling disposes the Bluetooth subscription and ends the location polling
                // loop.
                ServiceStatusWatcher.Cancel();
            }
            catch (Exception)
            {
            }
            IsForeground = false;
            AppLogger.LogLifeCycleHook(nameof(OnSleep) + " Ending");
        }

        protected override async void OnResume()
        {
            await AppLogger.AutoEnable();
            AppLogger.LogLifeCycleHook(nameof(OnResume) + " Starting");
            LastAwake = DateTime.Now;
            IsForeground = true;
            WatchServiceStatus();
            bleService.Start();
            AppLogger.LogLifeCycleHook(nameof(OnResume) + " Ending");
        }

        CancellationTokenSource ServiceStatusWatcher = new CancellationTokenSource();
        public void WatchServiceStatus()
        {
            if (!DesignMode.IsDesignModeEnabled)
            {
                // The previous pair is cancelled first, so repeated resumes do not leave duplicate
                // watchers running.
                ServiceStatusWatcher.Cancel();
                ServiceStatusWatcher = new CancellationTokenSource();

                WatchBluetoothService(ServiceStatusWatcher.Token);
                WatchLocationService(ServiceStatusWatcher.Token);
            }
        }

        void WatchBluetoothService(CancellationToken token)
        {
            // PoweredOff first returns to the root, then raises the disabled flag. PoweredOn,
            // Unknown and Unsupported clear the flag, and any other status sets it.
            IDisposable BluetoothServiceWatcher = CrossBleAdapter.Current.WhenStatusChanged().Subscribe(async status =>
            {
                if (status == AdapterStatus.PoweredOff)
                {
                    await ReturnToHomePage();
                }

                var page = ((DashboardPage)MainPage.Navigation.NavigationStack[0]);

                if (status is AdapterStatus.PoweredOn or AdapterStatus.Unknown or AdapterStatus.Unsupported)
                {
                    page.viewModel.BluetoothServiceDisabled = false;
                }
                else
                {
                    page.viewModel.BluetoothServiceDisabled = true;
                }
            });
            token.Register(() =>
            {
                BluetoothServiceWatcher?.Dispose();
            });
        }
        void WatchLocationService(CancellationToken token)
        {
            // Polls once a second on a background task. The token is checked only between passes,
            // so one more pass can run after cancellation.
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    var geolocator = CrossGeolocator.Current;

                    if (!geolocator.IsGeolocationEnabled)
                    {
                        // Navigation runs on the main thread. While location stays off, this
                        // repeats every second.
                        await Xamarin.Forms.Device.InvokeOnMainThreadAsync(ReturnToHomePage);
                    }

                    // The as-cast gives null when the root is not a dashboard, and the flag update
                    // is then skipped.
                    var page = MainPage.Navigation.NavigationStack[0] as DashboardPage;

                    if (page is not null)
                    {
                        page.viewModel.LocationServiceDisabled = !geolocator.IsGeolocationEnabled;
                    }
                }
            });
        }



        public async Task ReturnToHomePage()
        {
            try
            {
                // Modal pages are popped first, because PopToRootAsync unwinds only the navigation
                // stack.
                while (MainPage.Navigation.ModalStack.Count > 0)
                {
                    await MainPage.Navigation.PopModalAsync();
                }
                await MainPage.Navigation.PopToRootAsync();
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the calling watcher keeps running.
                AppLogger.LogError(e);
            }
        }
    }
}
