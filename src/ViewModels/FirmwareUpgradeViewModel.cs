/*
 * Drives a firmware upgrade screen for one device. On construction it copies the embedded firmware
 * resources into a local FW folder, reads the manifest to find the newest firmware for the
 * device's hardware, and compares that with the device's firmware to set the version text and
 * which controls show. Upgrade pauses the BLE service, waits for that copy to finish, then runs
 * the DFU upload. It retries only when the app slept during an attempt, and afterwards rescans the
 * device and resumes BLE. While the page is bound, static DFU and step events feed the progress
 * message and progress fraction.
 */
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.Services.Logger;
using ZalsaRio.Services.PELLATECExtensions;
using I18NPortable;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Plugin.XamarinNordicDFU;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZalsaRio.ViewModels
{
    public class FirmwareUpgradeViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the App namespace, which forms the "{prefix}.FW" prefix that
        /// SynchronizeFirmwareFiles uses to pick out embedded firmware resources.
        /// </summary>
        public string ResourcePrefix;
        public CancellationTokenSource ReleaseAwakeMode = new CancellationTokenSource();
        private Models.Device device;

        private IBLEService BleService { get; set; }
        /// <summary>
        /// Set at the start of every upload attempt and compared with App.LastAwake, so a failure
        /// can be blamed on the app sleeping mid-upload.
        /// </summary>
        private DateTime UpdateStartedAt { get; set; }

        public Models.Device Device
        {
            get => device;
            set => SetProperty(ref device, value);
        }

        private bool forcedUpgrade;

        /// <summary>
        /// ShowButton and ShowAbout are computed from this flag, so their change notifications are
        /// raised here as well.
        /// </summary>
        public bool ForcedUpgrade
        {
            get => forcedUpgrade;
            set => SetProperty(ref forcedUpgrade, value,
                () =>
                {
                    OnPropertyChanged(nameof(ShowButton));
                    OnPropertyChanged(nameof(ShowAbout));
                });
        }

        private bool dfuIsBusy;
        public bool DFUIsBusy
        {
            get => dfuIsBusy;
            set => SetProperty(ref dfuIsBusy, value);
        }

        private bool canStartUpgrade;
        public bool CanStartUpgrade
        {
            get => canStartUpgrade;
            set => SetProperty(ref canStartUpgrade, value);
        }

        private bool recover;
        public bool Recover
        {
            get => recover;
            set => SetProperty(ref recover, value);
        }

        public int RssiAlertLevel { get; }
        public int LowestBatteryLevel { get; }

        private string fWNewest;
        /// <summary>
        /// The setter runs CheckVersion, so HasNewest is recomputed as soon as the manifest
        /// supplies a version.
        /// </summary>
        public string FWNewest
        {
            get => fWNewest;
            set => SetProperty(ref fWNewest, value, () =>
            {
                OnPropertyChanged(nameof(NewestText));
                CheckVersion();
            });
        }

        /// <summary>
        /// Null until a version check has run. While it is null, ShowButton is false, and ShowAbout
        /// is true only for a forced upgrade.
        /// </summary>
        private bool? hasNewest;
        public bool? HasNewest
        {
            get => hasNewest;
            set => SetProperty(ref hasNewest, value, () =>
            {
                OnPropertyChanged(nameof(NewestText));
                OnPropertyChanged(nameof(ShowButton));
                OnPropertyChanged(nameof(ShowAbout));
            });
        }

        public bool ShowButton => GetShowButton();

        public bool ShowAbout => GetShowAbout();

        public string NewestText => GetNewestText();

        private string progressMessage;
        public string ProgressMessage
        {
            get => progressMessage;
            set => SetProperty(ref progressMessage, value);
        }

        private double fwProgress;
        public double FwProgress
        {
            get => fwProgress;
            set => SetProperty(ref fwProgress, value);
        }

        private string dialogTitle;

        public string DialogTitle
        {
            get => dialogTitle;
            set => SetProperty(ref dialogTitle, value);
        }

        private DFU dfu;

        private bool hasError;
        public bool HasError
        {
            get => hasError;
            set => SetProperty(ref hasError, value);
        }

        /// <summary>
        /// HasError is derived from this value, so assigning null or an empty string also clears
        /// the error state.
        /// </summary>
        private string errorMessage;
        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                SetProperty(ref errorMessage, value);
                HasError = !string.IsNullOrEmpty(value);
            }
        }


        public string fwUpdateProgress;

        public string FWUpdateProgress
        {
            get => fwUpdateProgress;
            set => SetProperty(ref fwUpdateProgress, value);
        }

        #region Commands
        /// <summary>
        /// Filled only when manifest.json is processed during synchronization. Upgrade treats a
        /// null value as a failed file sync.
        /// </summary>
        public FWManifest Manifest { get; set; }

        public Command RefreshCommand { get; set; }

        /// <summary>
        /// Started by the constructor and awaited by Upgrade, so an upload never begins before the
        /// firmware files are copied. SynchronizeFirmwareFiles resets it to null when it ends.
        /// </summary>
        Task synchronizeTask;
        #endregion Commands

        public ObservableCollection<object> HackList { get; set; }

        /// <summary>
        /// Device, BleService and ResourcePrefix must be assigned before the sync starts, because
        /// it reads the resource prefix and the device's hardware and firmware.
        /// </summary>
        public FirmwareUpgradeViewModel(Models.Device device, IBLEService bleService)
        {
            AppLogger.LogPageOpen("Firmware upgrade");
            Device = device;
            BleService = bleService;
            dfu = new DFU();
            ResourcePrefix = typeof(App).Namespace;
            HackList = new ObservableCollection<object> { device };
            DialogTitle = Translate["firmware"];
            RefreshCommand = new Command(async () => await Refresh());

            // Not awaited here. Version fields fill in later through the FWNewest and HasNewest
            // notifications.
            synchronizeTask = SynchronizeAndCheckVersion();
        }

        /// <summary>
        /// The upload's events are static, so they are bound only while the page shows.
        /// </summary>
        public void BindEvents()
        {
            DFUEvents.OnStatusChanged += DFUEvents_OnStatusChanged;
            DFUEvents.OnFirmwareProgressChanged += DFUEvents_OnFirmwareProgressChanged;
            DFUEvents.OnTransferComplete += DFUEvents_OnTransferComplete;
            DFUEvents.OnResponseError += DFUEvents_OnResponseError;
            DFUEvents.OnExtendedError += DFUEvents_OnExtendedError;
            FWProcessSteps.StepChanged += FWProcessSteps_StepChanged;
        }

        /// <summary>
        /// Must mirror BindEvents. The events are static, so handlers left attached would keep
        /// updating this instance after the page closes.
        /// </summary>
        public void UnBindEvents()
        {
            DFUEvents.OnStatusChanged -= DFUEvents_OnStatusChanged;
            DFUEvents.OnFirmwareProgressChanged -= DFUEvents_OnFirmwareProgressChanged;
            DFUEvents.OnTransferComplete -= DFUEvents_OnTransferComplete;
            DFUEvents.OnResponseError -= DFUEvents_OnResponseError;
            DFUEvents.OnExtendedError -= DFUEvents_OnExtendedError;
            FWProcessSteps.StepChanged -= FWProcessSteps_StepChanged;
        }

        /// <summary>
        /// Skipped while another refresh or an upload is running. The device is rescanned only if
        /// its last scan is over 60 s old: a scan 90 s ago triggers one, a scan 30 s ago is reused.
        /// </summary>
        public async Task Refresh()
        {
            if (IsBusy || DFUIsBusy)
                return;

            IsBusy = true;
            ErrorMessage = null;
            if (Device.LastScanInfo < DateTime.Now.AddSeconds(-60))
                await BleService.ScanDevice(Device);

            // Upgrades are blocked only while a CO2 calibration is in progress, and the same
            // condition sets the calibration error text.
            CanStartUpgrade = Device.CalibrationStatus != DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;

            if (Device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS)
                ErrorMessage = Translate["fwUpgradeCalibrationInProgress"];
            else if (!ForcedUpgrade && !CanStartUpgrade)
                ErrorMessage = Translate["cannotConnectDevice"];

            IsBusy = false;
        }

        /// <summary>
        /// An empty newest version counts as not up to date, which makes ShowButton true unless the
        /// upgrade is forced.
        /// </summary>
        private void CheckVersion()
        {
            if (string.IsNullOrEmpty(FWNewest))
                HasNewest = false;
            else
                HasNewest = Device.Firmware.AtLeast(FWNewest);
        }

        /// <summary>
        /// Returns null on success. Otherwise it returns an error code string, or the translated
        /// sync-failure message when no manifest is available.
        /// </summary>
        public async Task<string> Upgrade()
        {
            var uploadSuccess = false;
            string errorCode = null;

            // BLE work is paused for the whole upgrade. The finally block always resumes it, even
            // after an early return or an exception.
            await BleService.Pause();

            // Puts the UI into its in-progress state before waiting on the sync, so the start
            // button is disabled while files are still being copied.
            async Task CheckSyncTask()
            {
                DialogTitle = Translate["firmwareUpgrade"] + " - " + Translate["inProgress"];
                CanStartUpgrade = false;
                DFUIsBusy = true;
                ProgressMessage = Translate["initializing"] + "...";
                FwProgress = 0;

                if (synchronizeTask != null)
                    await synchronizeTask;

                if (Manifest == null)
                    errorCode = Translate["fwFailedToSyncFiles"];
            }

            // Returns true only when an attempt failed and the app woke after that attempt
            // started. For example, start 10:00:00 and LastAwake 10:00:30 gives a retry, while a
            // LastAwake before the start gives an error.
            async Task<bool> UpgradeNeedsRetry()
            {
                FWUpdateProgress = Translate["fwUpdateProgress"];
                DFUResult dfuResult = null;
                UpdateStartedAt = DateTime.Now;

                try
                {
                    // A thrown exception leaves dfuResult null, so the attempt ends with
                    // UNKNOWN_ERROR and no retry.
                    dfuResult = await DFUHelpers.TryUpgrade(dfu, Device, Manifest);
                }
                catch (System.Exception ex)
                {
                    AppLogger.LogError(ex);
                    errorCode = "UNKNOWN_ERROR";
                }

                // Reset after every attempt, whether it succeeded, failed or threw.
                Plugin.BluetoothLE.CrossBleAdapter.AndroidConfiguration.RefreshServices = false;

                if (dfuResult == null)
                    return false;

                if (dfuResult.UploadSuccess)
                {
                    uploadSuccess = true;
                    return false;
                }

                if (dfuResult.UploadSuccess == false)
                {
                    if (App.LastAwake > DateTime.MinValue &&
                        UpdateStartedAt > DateTime.MinValue &&
                        UpdateStartedAt < App.LastAwake)
                    {
                        AppLogger.LogFirmwareUpgrade("FW Upgrade unsucessful due to APP sleep during process. Retry firmware upgrade!");
                        return true;
                    }

                    // A genuine failure re-enables the start button so the user can try again by
                    // hand.
                    CanStartUpgrade = true;
                    errorCode = "UNKNOWN_ERROR";

                    if (dfuResult == null)
                        return false;

                    // Error codes are chosen in order: extended error first, then response error,
                    // then OtherError, and UNKNOWN_ERROR if none is set.
                    if (dfuResult.extendedError != null)
                    {
                        errorCode = dfuResult.extendedError.ToString();
                        return false;
                    }

                    if (dfuResult.responseError != null)
                    {
                        errorCode = dfuResult.responseError.ToString();
                        return false;
                    }

                    if (dfuResult.OtherError != null)
                    {
                        errorCode = dfuResult.OtherError;
                        return false;
                    }

                    return false;
                }

                dfuResult = null;
                return true;
            }

            try
            {
                await CheckSyncTask();
                if (Manifest == null)
                    return errorCode;

                // There is no attempt limit. The loop repeats for as long as each failure
                // coincides with the app sleeping.
                while (true)
                {
                    if (!await UpgradeNeedsRetry())
                        break;
                }

                // The result is logged once, after the final attempt, with a null ErrorCode when
                // the upload succeeded.
                AppLogger.LogFirmwareUpgrade(new Dictionary<string, string> {
                    { "Success", uploadSuccess.ToString() },
                    { "ErrorCode", errorCode }
                });

                DialogTitle = Translate["firmware"];
            }
            finally
            {
                DFUIsBusy = false;
                // The device is rescanned on every exit path, so its reported state reflects the
                // result of the upload.
                await BleService.ScanDevice(Device);
                BleService.Resume();
            }

            return errorCode;
        }

        /// <summary>
        /// Returns false if any file step throws. In that case SynchronizeAndCheckVersion skips
        /// CheckVersion, and Manifest may stay null.
        /// </summary>
        public async Task<bool> SynchronizeFirmwareFiles()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var folderName = $"{ResourcePrefix}.FW";
                var resourceNames = assembly.GetManifestResourceNames().Where(r => r.StartsWith(folderName)).ToArray();

                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var localFWFolder = Path.Combine(appDataPath, "FW");

                if (!Directory.Exists(localFWFolder))
                    Directory.CreateDirectory(localFWFolder);

                if (Directory.Exists(localFWFolder))
                {
                    foreach (string resourceName in resourceNames)
                    {
                        // The local file name is the text after ".FW.", so
                        // "Prefix.FW.manifest.json" becomes "manifest.json".
                        string fileName = resourceName.Split(new[] { ".FW." }, StringSplitOptions.None)[1];
                        string filePath = Path.Combine(localFWFolder, fileName);

                        // The local manifest is deleted when the embedded manifest compares
                        // greater, so the copy step below replaces it with the embedded one.
                        if (fileName == "manifest.json" && File.Exists(filePath))
                        {
                            var content = File.ReadAllText(Path.Combine(localFWFolder, "manifest.json"));
                            var localManifest = JsonConvert.DeserializeObject<FWManifest>(content);

                            using (var stream = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                            {
                                content = stream.ReadToEnd();
                            }
                            var resourceManifest = JsonConvert.DeserializeObject<FWManifest>(content);

                            // DELETE file if versions resources > local
                            if (resourceManifest.CompareTo(localManifest) > 0)
                                File.Delete(filePath);
                        }

                        using (BinaryReader reader = new BinaryReader(assembly.GetManifestResourceStream(resourceName)))
                        {
                            // Any existing local file whose size differs from the embedded
                            // resource is replaced. A file of the same size is kept as it is.
                            if (File.Exists(filePath) && new FileInfo(filePath).Length != reader.BaseStream.Length)
                                File.Delete(filePath);

                            if (!File.Exists(filePath))
                            {
                                using (var fs = File.OpenWrite(filePath))
                                {
                                    await reader.BaseStream.CopyToAsync(fs);
                                    fs.Flush();
                                }
                            }

                            // Get the newest version
                            if (fileName == "manifest.json")
                            {
                                // Manifest is always read from the local copy, which by now
                                // matches the embedded one or was kept as newer.
                                Manifest = JsonConvert.DeserializeObject<FWManifest>(File.ReadAllText(Path.Combine(localFWFolder, "manifest.json")));

                                // A device with no hardware string falls back to the manifest
                                // entry "2".
                                if (string.IsNullOrEmpty(Device.Hardware))
                                    FWNewest = Manifest.GetDeviceFWInfo("2").LatestFirmware.LatestFirmwareVersion.ToString();
                                else
                                {
                                    var deviceFw = Manifest.GetDeviceFWInfo(Device.Hardware);
                                    // For hardware missing from the manifest, FWNewest becomes the
                                    // device's own firmware string.
                                    if (deviceFw == null)
                                        FWNewest = Device.Firmware.ToString();
                                    else
                                        FWNewest = deviceFw.LatestFirmware.LatestFirmwareVersion.ToString();
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex);
            }
            finally
            {
                // Clearing the task lets Upgrade skip awaiting it once synchronization has
                // finished, whether it succeeded or failed.
                synchronizeTask = null;
            }
            return false;
        }

        /// <summary>
        /// Shows the translated "newest" text when the device is up to date. Otherwise it shows the
        /// newest version number, or an empty string if none is known.
        /// </summary>
        private string GetNewestText()
        {
            if (HasNewest == true)
                return I18N.Current["fwVersionNewest"];
            else if (!string.IsNullOrEmpty(FWNewest))
                return FWNewest;
            else
                return "";
        }

        /// <summary>
        /// The button shows only for a voluntary upgrade when the device is known to be behind. A
        /// null HasNewest hides it.
        /// </summary>
        private bool GetShowButton() => !ForcedUpgrade && HasNewest == false;
        /// <summary>
        /// The about text shows for any forced upgrade, or when the device is known to be behind.
        /// </summary>
        private bool GetShowAbout() => ForcedUpgrade || HasNewest == false;
        private async Task SynchronizeAndCheckVersion()
        {
            if (await SynchronizeFirmwareFiles())
            {
                CheckVersion();
            }
        }

        private async void BleService_ReadyForConnection()
        {
            await Refresh();
        }

        private void DFUEvents_OnFirmwareProgressChanged(float progress, TimeSpan elapsed)
        {
            // The fraction is rounded to two decimals: 0.4567 becomes 0.46, which "{0:0.#}"
            // renders as "46" in place of "[0]".
            FwProgress = Math.Round(progress, 2, MidpointRounding.AwayFromZero);
            ProgressMessage = Translate["uploadXPercents"].Replace("[0]",
                string.Format("{0:0.#}", (FwProgress * 100)));
        }

        private void FWProcessSteps_StepChanged(int step, int totalSteps)

        {
            // Each new step restarts the progress bar at 0. The translated text takes the step as
            // {0} and the total as {1}.
            FWUpdateProgress = string.Format(Translate["fwUpgradeStepProgress"], step, totalSteps);
            FwProgress = 0;
        }

        private void DFUEvents_OnStatusChanged(Status status)
        {
            // Statuses not listed here leave the previous message in place.
            switch (status)
            {
                case Status.CHANGING_DEVICE_NAME:
                    ProgressMessage = Translate["changingDeviceName"];
                    break;
                case Status.CONNECTING:
                    ProgressMessage = Translate["connecting"];
                    break;
                case Status.CONNECTING_TO_RESTARTED_DEVICE:
                    ProgressMessage = Translate["connecting"];
                    break;
                case Status.PREPROCESS:
                    ProgressMessage = Translate["initializing"];
                    break;
                case Status.RESTARTING_DEVICE:
                    ProgressMessage = Translate["restartingDevice"];
                    break;
                case Status.UPLOADING_FIRMWARE:
                    ProgressMessage = Translate["uploadingFirmware"];
                    break;
                case Status.WAITING_DEVICE_RESTART:
                    ProgressMessage = Translate["restartingDevice"];
                    break;
            }
        }

        private void DFUEvents_OnTransferComplete(TimeSpan elapsed)
        {
            ProgressMessage = Translate["fwFileUploadSuccess"];
        }

        /// <summary>
        /// The error appears only in the progress message. Upgrade's returned code comes from the
        /// DFUResult instead.
        /// </summary>
        private void DFUEvents_OnResponseError(ResponseErrors error)
        {
            ProgressMessage = $"{Translate["error"]}: {error.ToString()}";
        }

        /// <summary>
        /// Shown the same way as response errors, using the enum name as the detail text.
        /// </summary>
        private void DFUEvents_OnExtendedError(ExtendedErrors error)
        {
            ProgressMessage = $"{Translate["error"]}: {error.ToString()}";
        }
    }
}
