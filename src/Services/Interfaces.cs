using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using ZalsaRio.Models;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Services
{
    /// <summary>
    /// Everything the pages ask of the Bluetooth LE service.
    /// </summary>
    public interface IBLEService
    {
        void LoadDataLog(Device device, MeasurementType measurement, Action<float> onProgressChanged = null);
        Task<bool> Pair(Device device, IProgressDialog progress);
        void PauseDiscoveryScan();
        Task Pause();
        void Resume();
        void ResumeDiscoveryScan();
        Task ScanDevice(Device device);
        void SetBuzzerType(Device device, BuzzerStatus status, Action<bool> afterWrite = null);
        void SetCo2Mode(Device device, Co2LevelIndication mode, Action<bool> afterWrite = null);
        void SetCo2Mode(Device device, Co2LevelIndication mode, uint[] zones = null, Action<bool> afterWrite = null);
        void SetBLERange(Device device, BLERange mode, Action<bool> afterWrite = null);
        void SetOpenChar(Device device, OpenCharacteristic mode, Action<bool> afterWrite = null);
        void SetMeasurementInterval(Device device, RefreshInterval interval, Action<bool> afterWrite = null);
        void Start();
        void StartCalibration(Device device);
        void StartDashboardScheduling();
        void StartDiscoveryScan(Action<IScanResult> onScanResult);
        void Stop();
        void StopCalibration(Device device);
        void StopDiscoveryScan();
        void UpdateCalibrationDate(Device device);
        void UpdateStatus(Device device);
    }

    /// <summary>
    /// A download of a sensor's stored log driven by commands and notifications.
    /// </summary>
    public interface ILogDataProvider
    {
        MeasurementType MeasurementType { get; }
        List<Gatt> PreprocessUuids { get; }
        List<CharacteristicGattResult> PreprocessResults { get; }
        DateTime PreprocessTime { get; }
        /// <summary>
        /// The records, oldest first.
        /// </summary>
        List<float> Data { get; }
        void AssignPreprocessGatts(List<CharacteristicGattResult> gattResults);
        IObservable<DataRequest> WhenDataRequested();
        void Start();
        void Read(CharacteristicGattResult gattResult);
        void Complete();
    }

    /// <summary>
    /// Decodes one stored record of a measurement.
    /// </summary>
    public interface IMeasurementConverter
    {
        MeasurementType MeasurementType { get; }
        int Size { get; }
        float ToFloat(byte[] value);
    }

    /// <summary>
    /// Implemented by the phone's platform.
    /// </summary>
    public interface IStatusBarStyleManager
    {
        void HideStatusBar();
        void ShowStatusBar();
        void SetStatusBarColor(Color color);
    }
}

namespace ZalsaRio.Services.UIAddons
{
    /// <summary>
    /// A short message shown by the phone's platform; kind is "Info" or "Error".
    /// </summary>
    public interface Toast
    {
        void Show(string message, string kind);
    }
}
