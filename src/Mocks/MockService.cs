/*
 * Implements IBLEService with members that do nothing, so code that needs the Bluetooth service
 * can run without hardware. Methods that return tasks complete at once, and Pair always reports
 * success. The void methods ignore their arguments and never call afterWrite, onProgressChanged or
 * onScanResult. A shared instance is exposed through Current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZalsaRio.Models;
using ZalsaRio.Services;
using Plugin.BluetoothLE;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Mocks
{
    internal class MockService : IBLEService
    {
        /// <summary>
        /// Created by the static initializer; the private setter keeps other code from replacing
        /// it.
        /// </summary>
        public static MockService Current { get; private set; } = new MockService();

        /// <summary>
        /// Stays null when the instance is built in design mode.
        /// </summary>
        IList<Device> scheduleDevices;

        public MockService()
        {
            // Skips reading DeviceList.Current in the designer, so the mock can be built there.
            if(!DesignMode.IsDesignModeEnabled)
            {
                scheduleDevices = DeviceList.Current;
            }
        }

        #region IBLEService

        public void LoadDataLog(Device device, MeasurementType measurement, System.Action<float> onProgressChanged = null)
        {
        }

        /// <summary>
        /// Reports a successful pairing without touching the progress dialog, so callers follow
        /// their success path.
        /// </summary>
        public Task<bool> Pair(Device device, Acr.UserDialogs.IProgressDialog progress)
        {
            return Task.FromResult(true);
        }

        public void PauseDiscoveryScan()
        {
        }

        /// <summary>
        /// Returns a task that is already complete, so awaiting callers continue at once.
        /// </summary>
        public Task Pause()
        {
            return Task.CompletedTask;
        }

        public void Resume()
        {
        }

        public void ResumeDiscoveryScan()
        {
        }

        public Task ScanDevice(Device device)
        {
            return Task.CompletedTask;
        }

        public void SetBuzzerType(Device device, BuzzerStatus status, System.Action<bool> afterWrite = null)
        {
        }

        public void SetCo2Mode(Device device, Co2LevelIndication mode, System.Action<bool> afterWrite = null)
        {
        }

        /// <summary>
        /// Like the other overload, ignores mode, zones and afterWrite.
        /// </summary>
        public void SetCo2Mode(Device device, Co2LevelIndication mode, uint[] zones = null, System.Action<bool> afterWrite = null)
        {
        }

        public void SetBLERange(Device device, BLERange mode, System.Action<bool> afterWrite = null)
        {
        }

        public void SetOpenChar(Device device, OpenCharacteristic mode, System.Action<bool> afterWrite = null)
        {
        }

        public void SetMeasurementInterval(Device device, RefreshInterval interval, System.Action<bool> afterWrite = null)
        {
        }

        public void Start()
        {
        }

        public void StartCalibration(Device device)
        {
        }

        public void StartDashboardScheduling()
        {
        }

        /// <summary>
        /// Never calls onScanResult, so a discovery scan through this mock finds no devices.
        /// </summary>
        public void StartDiscoveryScan(System.Action<IScanResult> onScanResult)
        {
        }

        public void Stop()
        {
        }

        public void StopCalibration(Device device)
        {
        }

        public void StopDiscoveryScan()
        {
        }

        public void UpdateCalibrationDate(Device device)
        {
        }

        public void UpdateStatus(Device device)
        {
        }
        #endregion
    }
}
