/*
 * Keeps a list of nearby Bluetooth LE devices that are not already among the favorites, so that
 * one can be paired and added. The constructor registers one discovery callback that adds new
 * devices and refreshes known ones. StartDeviceScan starts a ticker that drops stale entries, and
 * StopDeviceScan disposes it. IsDeviceFound, IsDeviceFoundLoad and IsDeviceFoundTitle are computed
 * from the list and StartedAt, so each change to either raises their notifications again. Every
 * change to LocalDeviceList happens under a lock on the list itself, because the scan callback,
 * the ticker and the commands all share it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.BluetoothLE;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.Logger;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Device = ZalsaRio.Models.Device;


namespace ZalsaRio.ViewModels
{
    public class DeviceScanViewModel : BaseViewModel
    {
        public string strHideTitle;
        private bool isDeviceFoundLoad;
        private string sensorName;
        private bool isPairBusy;
        private bool isDeviceFoundTitle;
        private readonly IList<Device> favorites;
        private IDisposable ticker;
        private static TimeSpan maintenanceInterval = TimeSpan.FromSeconds(2);
        private static TimeSpan inactiveAfter = TimeSpan.FromSeconds(60);
        private DateTime startedAt = DateTime.MaxValue.AddHours(-1); // Default to (long) before beginning (sp IsDeviceFound=false)
        public ObservableCollection<Device> LocalDeviceList { get; } = new ObservableCollection<Device>();
        public IBLEService BLEService { get; private set; }
        public Command OnRefreshDeviceList { get; set; }

        public bool IsDeviceFound
        {
            // True whenever the list has entries; when it is empty, true only for 5 seconds after
            // StartedAt. For example, with StartedAt at 10:00:00 and no devices, it is true at
            // 10:00:03 and false at 10:00:06.
            get =>  LocalDeviceList?.Count > 0
                ? true
                : StartedAt.AddSeconds(5) > DateTime.Now;
        }

        public bool IsDeviceFoundLoad
        {
            // True only while the list is empty and the 5-second window is still open. The setter
            // writes a field that this getter never reads.
            get => LocalDeviceList?.Count < 1 && IsDeviceFound
                ? true
                : false;
            set
            {
                SetProperty(ref isDeviceFoundLoad, value);
            }
        }

        public string SensorName
        {
            get { return sensorName; }
            set
            {
                SetProperty(ref sensorName, value);
            }
        }

        /// <summary>
        /// Indicates whether the Pair Device operation is in progress.
        /// </summary>
        public bool IsPairBusy
        {
            get { return isPairBusy; }
            set
            {
                SetProperty(ref isPairBusy, value);
            }
        }

        public bool IsDeviceFoundTitle {
            get {
                // if Hide Title Set
                if (!string.IsNullOrEmpty(strHideTitle)) {
                            strHideTitle = "";
                            return false;
                }
                // if Devices count > 0
                else if (LocalDeviceList?.Count > 0 && IsDeviceFound) {
                            return true;
                        }
                else { return false; }
            }
                set
            {
                SetProperty(ref isDeviceFoundTitle, value);
            }
        }

        public DateTime StartedAt
        {
            get { return startedAt; }
            set
            {
                SetProperty(ref startedAt, value);
                // The three flags are derived from StartedAt, so they are raised again here.
                OnPropertyChanged(nameof(IsDeviceFound));
                OnPropertyChanged(nameof(IsDeviceFoundTitle));
                OnPropertyChanged(nameof(IsDeviceFoundLoad));
            }
        }

        public IAsyncCommand ClosePage { get; private set; }

        public DeviceScanViewModel(INavigation navigation, IList<Device> myDevices, IBLEService bleService, Preferences preferences)
        {
            AppLogger.LogPageOpen("Add Device");
            Navigation = navigation;
            favorites = myDevices;
            BLEService = bleService;

            ClosePage = new AsyncCommand(DoClosePage);
            LocalDeviceList.CollectionChanged += (sender, e) =>
            {
                OnPropertyChanged(nameof(IsDeviceFound));
                OnPropertyChanged(nameof(IsDeviceFoundLoad));
                OnPropertyChanged(nameof(IsDeviceFoundTitle));
                // IsBusy follows whether the list is empty after each add, remove or clear.
                IsBusy = LocalDeviceList.Count == 0;
            };

            // Refresh empties the list and restarts the 5-second window through StartedAt, so the
            // empty-list loading state shows again.
            OnRefreshDeviceList = new Command(() =>
            {
                IsBusy = true;
                IsBusyRefersh = false;
                OnPropertyChanged(nameof(IsBusyRefersh));
                lock (LocalDeviceList)
                    LocalDeviceList.Clear();
                StartedAt = DateTime.Now;
            });


            // Registered once per view model; StartDeviceScan and ResumeDeviceScan only resume
            // this scan. Results arrive on a pool thread and change the shown list on the main one.
            BLEService.StartDiscoveryScan(scanResult => Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // Skips any device whose name from Bluetooth.RealName matches a favorite's name,
                // ignoring case.
                if (favorites.FirstOrDefault(dev => dev.Name.ToLower() == Bluetooth.RealName(scanResult.Device).ToLower()) != null)
                {
                    return;
                }

                lock (LocalDeviceList)
                {
                    // Entries are matched by Uuid against Id, so repeated adverts from the same
                    // device update a single entry. New entries are built with the constructor's
                    // preferences.
                    var device = LocalDeviceList.FirstOrDefault(dev => dev.Id == scanResult.Device.Uuid);
                    if (device == null)
                    {
                        device = new Device(preferences);
                        Bluetooth.AssignBroadcastData(device, scanResult);
                        LocalDeviceList.Add(device);
                    }
                    else
                    {
                        // Update the signal level at most once per 5 seconds
                        if (DateTime.Now > device.LastScanInfo.AddSeconds(5))
                        {
                            Bluetooth.AssignBroadcastData(device, scanResult);
                        }
                    }
                }
            }));
        }

        public void StartDeviceScan()
        {
            // While IsPairBusy is set by PauseDeviceScan, a restart does nothing, so the list is
            // not cleared in the middle of pairing.
            if (IsPairBusy)
            {
                return;
            }

            lock (LocalDeviceList)
                LocalDeviceList.Clear();
            // Every 2 seconds removes devices silent for more than 60 seconds, then re-raises the
            // flags that depend on elapsed time, on the main thread that shows the list.
            ticker = Observable
                .Interval(maintenanceInterval)
                .Select(x => x)
                .Subscribe( _=> Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                    lock (LocalDeviceList)
                    {
                        // ToList copies the matches before removal, because removing items while
                        // enumerating the collection would throw. An entry last seen at 12:00:00
                        // goes on the first tick after 12:01:00.
                        LocalDeviceList.Where(dev => dev.LastScanInfo.Add(inactiveAfter) < DateTime.Now).ToList()
                                        .ForEach(dev => LocalDeviceList.Remove(dev));
                    }

                    OnPropertyChanged(nameof(IsDeviceFound));
                    OnPropertyChanged(nameof(IsDeviceFoundLoad));
                    OnPropertyChanged(nameof(IsDeviceFoundTitle));
                }));

            // Set after clearing, so the empty list counts as still loading for the next 5
            // seconds.
            StartedAt = DateTime.Now;
            BLEService.ResumeDiscoveryScan();
        }

        public void PauseDeviceScan()
        {
            IsPairBusy = true;
            BLEService.PauseDiscoveryScan();
        }

        public void ResumeDeviceScan()
        {
            IsPairBusy = false;
            BLEService.ResumeDiscoveryScan();
        }

        public void StopDeviceScan()
        {
            // The null check covers a stop that comes before any start.
            ticker?.Dispose();
            lock (LocalDeviceList)
                LocalDeviceList.Clear();
        }

        public async Task<bool> PairDevice(Device device, IProgressDialog progress)
        {
            // Pair runs on a pool thread so the caller's thread is not blocked. The progress
            // dialog is hidden here only on success; on failure it is left as is.
            var result = await Task.Run(() => BLEService.Pair(device, progress));
            if (result) {
                strHideTitle = "false";
                OnPropertyChanged(nameof(IsDeviceFoundTitle));
                progress.Hide();
            }
            return result;
        }

        public async Task AddPairDevice(Device device)
        {
            lock (LocalDeviceList)
                LocalDeviceList.Remove(device);
            // Once the device is in favorites, the favorites check filters out its later adverts.
            favorites.Add(device);
            await DoClosePage();
        }
    }
}
