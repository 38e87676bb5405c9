/*
 * Decodes scan advertisements and GATT characteristic bytes into the app's Device model, decides
 * which characteristics to read next, and connects devices with retries. Scan results go through
 * AssignBroadcastData, which uses the IScanResult extension methods to read the manufacturer data.
 * GetReadTasks builds a list of BLETask reads sorted by priority, based on the device's state. The
 * read results are decoded by AssignGattResults, AssignDataLog and AssignPartialLog. Connect and
 * ReleseDevObject share the device's BluetoothServiceRefreshRequired flag and the adapter-wide
 * RefreshServices flag, and that flag also makes OperationTimeout and ConnectionTimeout longer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRio.Models;
using Plugin.BluetoothLE;
using Xamarin.Essentials;

namespace ZalsaRio.Services
{
    internal static class Bluetooth
    {
        /// <summary>
        /// Exception type for Bluetooth failures, with constructors that either take a message
        /// alone or wrap an inner exception.
        /// </summary>
        public class BLEException : Exception
        {
            public BLEException(string message) : base(message)
            {
            }
            
            public BLEException(string message, Exception exception) : base(message, exception)
            {
            }
        }

        /// <summary>
        /// Shared connection settings with AutoConnect turned off.
        /// </summary>
        public static readonly ConnectionConfig ConnectionConfiguration = new ConnectionConfig {AutoConnect = false};

        #region GUIDS
        /// <summary>
        /// Service UUIDs. Each BLETask below names one of these together with a characteristic UUID
        /// from the groups that follow.
        /// </summary>
        public static readonly Guid DFU_SERVICE = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DRARORO_SERVICE = new Guid("f0cd1400-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DEVICE_INFORMATION_SERVICE = new Guid("0000180A-0000-1000-8000-00805F9B34FB");
        public static readonly Guid BATTERY_SERVICE = new Guid("0000180F-0000-1000-8000-00805F9B34FB");
        public static readonly Guid ENVIRONMENTAL_SENSING_SERVICE = new Guid("0000181A-0000-1000-8000-00805F9B34FB");
        
        public static readonly Guid DRARORO_STATUS = new Guid("f0cd1401-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_COMMAND = new Guid("f0cd1402-95da-4f4b-9ac8-aa55d312af0c");
        
        public static readonly Guid DRARORO_CO2 = new Guid("f0cd1501-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_CO2_CALIBRATION_DATE = new Guid("f0cd1502-95da-4f4b-9ac8-aa55d312af0c");
        
        public static readonly Guid DRARORO_DATA_LOG_RECORD_COUNT = new Guid("f0cd2001-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_DATA_LOG_INTERVAL = new Guid("f0cd2002-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_DATA_LOG = new Guid("f0cd2003-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_ALL_MEASUREMENTS = new Guid("f0cd1503-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_MEASUREMENT_TIME = new Guid("f0cd2004-95da-4f4b-9ac8-aa55d312af0c");
        public static readonly Guid DRARORO_DATA_LOG_V2 = new Guid("f0cd2005-95da-4f4b-9ac8-aa55d312af0c");
        
        public static readonly Guid DRARORO_OPEN_MEASUREMENTS = new Guid("f0cd3001-95da-4f4b-9ac8-aa55d312af0c");

        public static readonly Guid DEVICE_INFORMATION_SERIAL_NUMBER = new Guid("00002A25-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DEVICE_INFORMATION_FIRMWARE_REVISION = new Guid("00002A26-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DEVICE_INFORMATION_HARDWARE_REVISION = new Guid("00002A27-0000-1000-8000-00805F9B34FB");
        public static readonly Guid BATTERY_SERVICE_BATTERY_LEVEL = new Guid("00002A19-0000-1000-8000-00805F9B34FB");
        public static readonly Guid ENVIRONMENTAL_SERVICE_TEMPERATURE = new Guid("00002A6E-0000-1000-8000-00805F9B34FB");
        public static readonly Guid ENVIRONMENTAL_SERVICE_HUMIDITY = new Guid("00002A6F-0000-1000-8000-00805F9B34FB");
        public static readonly Guid ENVIRONMENTAL_SERVICE_PRESSURE = new Guid("00002A6D-0000-1000-8000-00805F9B34FB");
        

        #endregion
        /// <summary>
        /// Drops a trailing "DFU" from the advertised name, so "ABC1DFU" becomes "ABC1" and a
        /// device shows one name in both modes; any other name is returned unchanged.
        /// </summary>
        public static string RealName(this IDevice device)
        {
            var name = device.Name;
            if (name.EndsWith("DFU"))
            {
                name = name.Substring(0,name.Length-3);
            }

            return name;
        }

        /// <summary>
        /// Takes the calibration status from bits 2–3 of manufacturer byte 2, e.g. 0b0000_1000
        /// gives 2. Only byte 2 is read, but the data must be at least 7 bytes long; shorter or
        /// missing data counts as CO2_CAL_DONE.
        /// </summary>
        public static DeviceCalibrationStatus CalibrationStatus(this IScanResult scanResult)
        {
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && data.Length>=7)
            {
                var calibrationByte = (data[2] & 0b0000_1100) >> 2;
                return (DeviceCalibrationStatus)calibrationByte;
            }
            return DeviceCalibrationStatus.CO2_CAL_DONE;
        }
        
        /// <summary>
        /// Defaults to connectable when there is no manufacturer data or it has fewer than 3 bytes.
        /// </summary>
        public static bool IsConnectable(this IScanResult scanResult)
        {
            var connectable = true;
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && (data.Length >= 3))
            {
                // The low two bits of byte 2 decide it: 0 or 1 mean connectable, 2 or 3 mean not
                // connectable.
                connectable = (data[2] & 0x03) < 0x02;
            }
            return connectable;
        }

        public static bool IsInDFUMode(this IScanResult scanResult)
        {
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && (data.Length >= 3))
            {
                // Only bit 4 (0x10) can make the masked value exceed 1, so this is true exactly
                // when that bit is set.
                return (data[2] & 0x10) > 1 ;
            }
            else
            {
                // With no usable manufacturer data, a device counts as in DFU mode if it
                // advertises DFU_SERVICE among its service UUIDs.
                return Array.Exists(scanResult.AdvertisementData.ServiceUuids, guid => guid == DFU_SERVICE);
            }
        }

        public static bool IsSAFDevice(this IScanResult scanResult)
        {
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && data.Length >= 2)
            {
                // Bytes 0–1 form the manufacturer id in machine byte order; on a little-endian
                // host bytes 0x34, 0x12 give 0x1234, which must appear in
                // Constants.DRARORO_MANUFACTURER_IDS.
                var manufacturerId = BitConverter.ToUInt16(new[]
                {
                    data[0],
                    data[1],
                }, 0);
                return Constants.DRARORO_MANUFACTURER_IDS.Contains(manufacturerId);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Needs 8 bytes even though only bytes 3–6 are read; with less data it returns
        /// Constants.UnknownFirmware, and GetLegacyTasks treats that value as a reason to read the
        /// firmware revision characteristic.
        /// </summary>
        public static Version GetFirmwareVersion(this IScanResult scanResult)
        {
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && data.Length >= 8)
            {
                var versionStr =
                    new Version(BitConverter.ToUInt16(data, 5), data[4], data[3]).ToString();
                return Constants.GetVersion(versionStr);
            }
            else
            {
                return Constants.UnknownFirmware;
            }
        }

        /// <summary>
        /// Returns byte 7 as a decimal string, or null when the data is short, so the caller can
        /// keep the hardware value it already has.
        /// </summary>
        public static string GetHardwareVersion(this IScanResult scanResult)
        {
            var data = scanResult.AdvertisementData.ManufacturerData;
            if (data != null && data.Length >= 8)
            {
                return data[7].ToString();
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Copies one scan result into the Device model. Every field is overwritten except
        /// Hardware, which keeps its old value when the advertisement has none.
        /// </summary>
        public static void AssignBroadcastData(Device dev, IScanResult scanResult)
        {
            dev.Name = scanResult.Device.RealName();
            dev.DeviceObject = scanResult.Device;
            dev.Id = scanResult.Device.Uuid;
            // An RSSI of 0 means no reading yet. Later readings are smoothed as 3/4 old plus 1/4
            // new, with integer division: -60 then -80 gives (-180 + -80) / 4 = -65.
            if (dev.RSSI == 0)
                dev.RSSI = scanResult.Rssi;
            else
                dev.RSSI = (dev.RSSI * 3 + scanResult.Rssi) / 4;
            // Connectability from the advertisement is stored as ConnectionSuccessful or
            // OutOfRange; ReleseDevObject also sets OutOfRange.
            dev.ConnectionStatus = scanResult.IsConnectable() ? DeviceConnectionStatus.ConnectionSuccessful : DeviceConnectionStatus.OutOfRange;
            dev.CalibrationStatus = scanResult.CalibrationStatus();
            dev.IsInDFUMode = scanResult.IsInDFUMode();
            // Unlike Hardware, Firmware is replaced even when the advertisement yields
            // UnknownFirmware.
            dev.Firmware = scanResult.GetFirmwareVersion();
            dev.Hardware = scanResult.GetHardwareVersion() ?? dev.Hardware;

            // Local time, unlike LastMeasurementUpdate, which is set in UTC.
            dev.LastScanInfo = DateTime.Now;
        }

        /// <summary>
        /// Drops the platform device object. Setting the refresh flag makes the next successful
        /// Connect wait and rediscover services before it returns.
        /// </summary>
        public static void ReleseDevObject(Device dev)
        {
            dev.ConnectionStatus = DeviceConnectionStatus.OutOfRange;
            dev.DeviceObject = null;
            dev.BluetoothServiceRefreshRequired = true;
        }

        /// <summary>
        /// Six seconds while the adapter-wide RefreshServices flag is on, which Connect sets only
        /// during service rediscovery; three seconds otherwise.
        /// </summary>
        public static TimeSpan OperationTimeout
        {
            get
            {
                if (CrossBleAdapter.AndroidConfiguration.RefreshServices)
                {
                    return TimeSpan.FromSeconds(6);
                }
                else
                {
                    return TimeSpan.FromSeconds(3);
                }
            }
        }

        /// <summary>
        /// Same flag as OperationTimeout: six seconds while services are being refreshed, five
        /// otherwise.
        /// </summary>
        public static TimeSpan ConnectionTimeout
        {
            get
            {
                if (CrossBleAdapter.AndroidConfiguration.RefreshServices)
                {
                    return TimeSpan.FromSeconds(6);
                }
                else
                {
                    return TimeSpan.FromSeconds(5);
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no device object; any exception from cancelling the
        /// connection is swallowed, so callers never see a failure here.
        /// </summary>
        public static void Disconnect(this Device device)
        {
            try
            {
                device.DeviceObject?.CancelConnection();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns false at once when there is no device object; otherwise the result is the
        /// platform's connection state after the retry loop.
        /// </summary>
        public static async Task<bool> Connect(this Device device, CancellationToken token)
        {
            if (device?.DeviceObject == null) 
                return false;
            if (!device.DeviceObject.IsConnected())
            {
                // Recorded once, before the retries, so it marks the start of the whole connection
                // attempt.
                device.ConnectTicks = DateTime.Now.Ticks;

                // i is incremented before use, so there are at most three attempts, with timeouts
                // of 4, 6 and 8 seconds (i = 2, 3, 4). The token is checked only here at the loop
                // head.
                var i = 1;
                while (!device.DeviceObject.IsConnected() && !token.IsCancellationRequested && i < 4)
                {
                    ++i;
                    var timeout = TimeSpan.FromSeconds(2 * i);
                    IDevice connectedDevice = null;
                    try
                    {
                        // A timeout or a connection error leaves connectedDevice null, which leads
                        // to the one-second pause below and another pass through the loop.
                        connectedDevice = await device.DeviceObject.ConnectWait().Timeout(timeout);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    if (connectedDevice != null && connectedDevice.IsConnected())
                    {
                        if (device.BluetoothServiceRefreshRequired)
                        {
                            // Waits a fixed 7 seconds, with no cancellation, after connecting and
                            // before rediscovering services on a device that ReleseDevObject
                            // marked for refresh.
                            await Task.Delay(7000);
                            // Turns the adapter-wide flag on for the duration of discovery; this
                            // also lengthens OperationTimeout and ConnectionTimeout for every
                            // caller.
                            CrossBleAdapter.AndroidConfiguration.RefreshServices = true;

                            try
                            {
                                // Waits for the first discovered service only, using the same
                                // per-attempt timeout as the connect call.
                                await device.DeviceObject.DiscoverServices().Take(1).Timeout(timeout);
                            }
                            catch (Exception)
                            {
                                // A discovery failure ends Connect with false at once instead of
                                // retrying; the finally block still runs first.
                                return false;
                            }
                            finally
                            {
                                // The flags are reset even when discovery failed, so the next
                                // Connect will not attempt the refresh again.
                                CrossBleAdapter.AndroidConfiguration.RefreshServices = false;
                                device.BluetoothServiceRefreshRequired = false;
                            }
                        }
                    }
                    else
                    {
                        // Pause between failed attempts; it does not observe the cancellation
                        // token.
                        await Task.Delay(1000);
                    }
                }
            }

            device.DeviceObject.IsConnected();
            // Reports the connection state after the loop, which can be true even when the
            // attempts timed out, if the device connected late.
            return device.DeviceObject.IsConnected();
        }
        
        /// <summary>
        /// For a device that can connect but is not BLEReady, this only requests the firmware
        /// revision, and only while the firmware is still unknown.
        /// </summary>
        public static List<BLETask> GetLegacyTasks(this Device device)
        {
            var tasks = new List<BLETask>();
            if (device.CanConnect() && (device.Firmware == Constants.UnknownFirmware))
            {
                tasks.Add(new BLETask(DEVICE_INFORMATION_SERVICE, DEVICE_INFORMATION_FIRMWARE_REVISION, JobPriority.FocusHigh, nameof(GetLegacyTasks)));
            }

            return tasks;
        }

        public static List<BLETask> GetSettingsTasks(this Device device)
        {
            var tasks = new List<BLETask>();
            // Reads the serial number only while it is the empty string; once AssignGattResults
            // stores a value, this task is not produced again.
            if (device.BLEReady() && (device.SerialNumber == ""))
            {
                tasks.Add(new BLETask(DEVICE_INFORMATION_SERVICE, DEVICE_INFORMATION_SERIAL_NUMBER, JobPriority.RoutineLow, nameof(GetSettingsTasks)));
            }

            return tasks;
        }
        
        public static List<BLETask> GetStatusTasks(this Device device)
        {
            var tasks = new List<BLETask>();
            if (device.BLEReady())
            {
                // The data-log interval is read only while the interval is AUTO; AssignGattResults
                // then replaces it with the device's actual value.
                if (device.MeasurementInterval == RefreshIntervalExtended.AUTO)
                {
                    tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_DATA_LOG_INTERVAL, JobPriority.RoutineHigh, nameof(GetStatusTasks)));
                }

                if (device.NeedToRefreshDraroroStatus)
                {
                    var priority = JobPriority.RoutineLow;
                    // A pending status read is raised from RoutineLow to FocusHigh while CO2
                    // calibration is not done.
                    if (device.CalibrationStatus != DeviceCalibrationStatus.CO2_CAL_DONE)
                    {
                        priority = JobPriority.FocusHigh;
                    }
                    tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_STATUS, priority, nameof(GetStatusTasks)));
                }
            }

            return tasks;
        }

        public static List<BLETask> GetMeasurmentTasks(this Device device)
        {
            var tasks = new List<BLETask>();
            // Measurements are requested only once calibration is done, matching
            // RefreshCurrentMeasurements, which ignores the sensor values otherwise.
            if (device.BLEReady() && (device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_DONE) &&
                device.NeedToRefreshMeasurements)
            {
                if (device.SupportLastMeasurementTime)
                {
                    // Added before ALL_MEASUREMENTS so both results can arrive in one batch;
                    // AssignGattResults pairs them by UUID.
                    tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_MEASUREMENT_TIME, JobPriority.RoutineHigh, nameof(GetMeasurmentTasks)));
                }
                tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_ALL_MEASUREMENTS, JobPriority.RoutineHigh, nameof(GetMeasurmentTasks)));
            }

            return tasks;
        }

        public static List<BLETask> GetGraphTasks(this Device device)
        {
            var tasks = new List<BLETask>();
            if (device.BLEReady())
            {
                // Builds one data-log task for each measurement type whose chart reports a
                // positive MissingGraphIndex.
                foreach (MeasurementType type in Enum.GetValues(typeof(MeasurementType)))
                {
                    var missing = device.MissingGraphIndex(type);
                    if (missing > 0)
                    {
                        // Firmware 0.4.1 or newer gets the V2 partial log, which requests only the
                        // missing part; older firmware gets the full log and uses the command
                        // characteristic in the same way.
                        if (device.Firmware.AtLeast("0.4.1"))
                        {
                            tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_DATA_LOG_V2, DRARORO_COMMAND, 
                                new PartialDataLog(MeasurementConverterFactory.Get(type), missing), 
                                JobPriority.RoutineLow, nameof(GetGraphTasks)));
                        }
                        else
                        {
                            var request = new FullDataLog(MeasurementConverterFactory.Get(type), device.MeasurementInterval);
                            if (!device.SupportLastMeasurementTime)
                            {
                                // Devices without last-measurement-time support (see
                                // MarkLegacyDevice) must not have LMT read as a preprocessing step
                                // of the full log.
                                request.PreprocessUuids.RemoveAll(gatt => gatt == Gatt.LMT);
                            }
                            tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_DATA_LOG, DRARORO_COMMAND, 
                                request, JobPriority.RoutineLow, nameof(GetGraphTasks)));
                        }
                    }
                }
            }

            return tasks;
        }

        public static List<BLETask> GetCalibrationDateTask(this Device device)
        {
            var tasks = new List<BLETask>();
            
            // Reads the calibration date only once NextCalibrationRead has passed in local time.
            if (device.BLEReady() && (device.NextCalibrationRead < DateTime.Now))
            {
                tasks.Add(new BLETask(DRARORO_SERVICE, DRARORO_CO2_CALIBRATION_DATE, JobPriority.RoutineLow, nameof(GetCalibrationDateTask)));
            }

            return tasks;
        }

        /// <summary>
        /// Collects every read a ready device needs. A device that is not ready but can connect and
        /// is not in DFU mode gets only the legacy firmware read; any other device gets an empty
        /// list.
        /// </summary>
        public static List<BLETask> GetReadTasks(this Device device)
        {
            var tasks = new List<BLETask>();

            if (device.BLEReady())
            {
                tasks.AddRange(device.GetSettingsTasks());
                tasks.AddRange(device.GetStatusTasks());
                tasks.AddRange(device.GetMeasurmentTasks());
                tasks.AddRange(device.GetGraphTasks());
                tasks.AddRange(device.GetCalibrationDateTask());
            }
            else if (device.CanConnect() && !device.IsInDFUMode)
            {
                tasks.AddRange(device.GetLegacyTasks());
            }

            // Sorted ascending by the JobPriority value. OrderBy is stable, so tasks with equal
            // priority keep the order they were added in, which keeps MEASUREMENT_TIME ahead of
            // ALL_MEASUREMENTS.
            return tasks.OrderBy(t => t.Priority).ToList();
        }
        
        /// <summary>
        /// Decodes a batch of read results into the device by characteristic UUID; results for any
        /// other UUID are ignored. Status and measurement data have no length check here because
        /// their decoders check it.
        /// </summary>
        public static void AssignGattResults(Device device, List<CharacteristicGattResult> gattResults)
        {
            foreach (var result in gattResults)
            {
                if (result.Characteristic.Uuid == DRARORO_ALL_MEASUREMENTS)
                {
                    // Find LMT
                    var lmt = gattResults.FirstOrDefault(r => r.Characteristic.Uuid == DRARORO_MEASUREMENT_TIME);
                    if (lmt != null)
                    {
                        device.RefreshCurrentMeasurements(result.Data, lmt.Data);
                    }
                    else
                    {
                        // With no LMT result in the batch, an empty array tells
                        // RefreshCurrentMeasurements to treat the reading as current, unless the
                        // payload carries its own age.
                        device.RefreshCurrentMeasurements(result.Data, new byte[0]);
                    }
                }
                else if (result.Characteristic.Uuid == DRARORO_OPEN_MEASUREMENTS)
                {
                    device.RefreshCurrentMeasurements(result.Data, new byte[0]);
                }
                else if (result.Characteristic.Uuid == DRARORO_STATUS)
                {
                    device.UpdateDraroroStatus(result.Data);
                }
                else if (result.Characteristic.Uuid == DRARORO_DATA_LOG_INTERVAL && result.Data.Length >= 2)
                {
                    // Reads the interval as the UInt16 at bytes 0–1 and stores its
                    // RefreshIntervalExtended equivalent; shorter data leaves the interval as it
                    // was.
                    device.MeasurementInterval = RefreshIntervalExtended.MeasurementIntervalToRefreshInterval(BitConverter.ToUInt16(result.Data, 0));
                }
                else if (result.Characteristic.Uuid == DRARORO_CO2_CALIBRATION_DATE && result.Data.Length >= 8)
                {
                    var calibrationTimestamp = BitConverter.ToUInt64(result.Data, 0);
                    // The top values of the range are reserved: MaxValue, MaxValue-3 and
                    // MaxValue-4 map to DateTime.MaxValue minus 0, 1 and 2 days, so they stay
                    // distinguishable after conversion.
                    if (calibrationTimestamp == ulong.MaxValue)
                    {
                        device.LastCO2Calibration = DateTime.MaxValue;
                    }
                    else if (calibrationTimestamp == ulong.MaxValue - 3)
                    {
                        device.LastCO2Calibration = DateTime.MaxValue.AddDays(-1);
                    }
                    else if (calibrationTimestamp == ulong.MaxValue - 4)
                    {
                        device.LastCO2Calibration = DateTime.MaxValue.AddDays(-2);
                    }
                    else if (calibrationTimestamp < 1514764800) // 2018-01-01
                    {
                        // Small values are treated as seconds elapsed rather than as a date: 3600
                        // means one hour before the current local time.
                        device.LastCO2Calibration = DateTime.Now- TimeSpan.FromSeconds(calibrationTimestamp);
                    }
                    else if (calibrationTimestamp >= 1514764800 && calibrationTimestamp < 253402127999)
                    {
                        // Values from the 2018 threshold up to the upper bound are Unix seconds,
                        // converted to local time; anything above that, including MaxValue-1 and
                        // MaxValue-2, becomes DateTime.MaxValue.
                        var calibration = DateTimeOffset.FromUnixTimeSeconds((long)calibrationTimestamp);
                        device.LastCO2Calibration = calibration.LocalDateTime;
                    }
                    else
                    {
                        device.LastCO2Calibration = DateTime.MaxValue;
                    }
                }
                else if (result.Characteristic.Uuid == DEVICE_INFORMATION_SERIAL_NUMBER)
                {
                    // The serial number bytes are decoded as UTF-8 with no trimming.
                    device.SerialNumber = System.Text.Encoding.UTF8.GetString(result.Data);
                }
                else if (result.Characteristic.Uuid == DEVICE_INFORMATION_FIRMWARE_REVISION)
                {
                    // TrimStart removes every leading 'v', so "v1.2.3" becomes "1.2.3" before it
                    // is parsed.
                    device.Firmware = Constants.GetVersion(System.Text.Encoding.UTF8.GetString(result.Data).TrimStart('v'));
                }
            }
        }

        /// <summary>
        /// The chart for the log's measurement type takes the data first; then any preprocessing
        /// reads, such as LMT, are applied like ordinary results.
        /// </summary>
        public static void AssignDataLog(Device device, ILogDataProvider dataProvider)
        {
            var chart = device.GetChart(dataProvider.MeasurementType);
            chart.ProcessData(dataProvider);
            AssignGattResults(device, dataProvider.PreprocessResults);
        }

        public static void AssignPartialLog(Device device, PartialDataLog log)
        {
            // A partial log that had any error is discarded entirely, and the chart keeps its old
            // data.
            if (log.ErrorCount == 0)
            {
                var chart = device.GetChart(log.MeasurementType);
                chart.AddData(log);
            }
        }

        /// <summary>
        /// Measurement layout: bytes 0–1 CO2, 2–3 temperature, 4–5 pressure, 6 humidity, 7 battery,
        /// 8 status flags; payloads of 13 or more bytes add the interval at 9–10 and the
        /// measurement age at 11–12. Payloads of 8 bytes or fewer change nothing.
        /// </summary>
        public static void RefreshCurrentMeasurements(this Device device, byte[] measurements, byte[] sinceLastUpdated)
        {
            if (measurements.Length > 8)
            {
                if (measurements.Length > 12)
                {
                    // The age is in seconds, so 30 at bytes 11–12 sets the update time to 30
                    // seconds before the current UTC time.
                    device.LastMeasurementUpdate =
                        DateTime.UtcNow.AddSeconds(-BitConverter.ToUInt16(measurements, 11));
                    device.MeasurementInterval =
                        RefreshIntervalExtended.MeasurementIntervalToRefreshInterval(
                            BitConverter.ToUInt16(measurements, 9));
                }
                else
                {
                    // For 9- to 12-byte payloads the age comes from the separate LMT bytes;
                    // without at least 2 of them the reading counts as taken now.
                    if (sinceLastUpdated.Length < 2)
                    {
                        device.LastMeasurementUpdate = DateTime.UtcNow;
                    }
                    else
                    {
                        device.LastMeasurementUpdate = 
                            DateTime.UtcNow.AddSeconds(-BitConverter.ToUInt16(sinceLastUpdated, 0));
                    }
                }

                CO2LevelStatusColor co2LevelStatusColor = CO2LevelStatusColor.NoColor;
                // A flag byte of 0x10 or more keeps the previous calibration status and leaves the
                // color as NoColor. Otherwise bits 2–3 are the calibration status and bits 0–1 the
                // color, e.g. 0x05 gives status 1 and color 1.
                if (measurements[8] < 0x10)
                {
                    device.CalibrationStatus = (DeviceCalibrationStatus)((measurements[8] & 0x0c) >> 2);
                    co2LevelStatusColor = (CO2LevelStatusColor)(measurements[8] & 0x03);
                }

                if (device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_DONE)
                {
                    var co2 = BitConverter.ToUInt16(measurements, 0);
                    // A set top bit marks an invalid CO2 reading, stored as NaN: 0x8001 gives NaN,
                    // 0x01F4 gives 500.
                    if ((co2 & 0x8000) > 0)
                    {
                        device.Co2 = float.NaN;
                    }
                    else
                    {
                        device.Co2 = co2;
                    }
                    short temperatureRaw = BitConverter.ToInt16(measurements, 2);
                    // Temperature is a signed count of twentieths of a degree, so a raw value of
                    // 450 gives 22.5.
                    device.Temperature = (float)MeasurementConverterFactory.NextAfter(temperatureRaw / 20.0f, temperatureRaw);
                    device.Humidity = measurements[6];

                    // Pressure is stored at ten times the raw value: 1013 gives 10130.
                    device.Pressure = BitConverter.ToUInt16(measurements, 4) * 10;
                    device.CO2LevelStatusColor = co2LevelStatusColor;
                }
                else
                {
                    device.CO2LevelStatusColor = CO2LevelStatusColor.NoColor;
                }
                // Battery is updated whatever the calibration state, while the sensor values above
                // are kept from the last calibrated reading.
                device.BatteryLevel = measurements[7];
            }
        }

        /// <summary>
        /// Decodes the status characteristic: byte 1 holds the settings bits, byte 2 the feature
        /// bits, byte 3 the manual calibration progress, and later bytes hold the CO2 thresholds.
        /// Fewer than 4 bytes leaves the device unchanged.
        /// </summary>
        public static void UpdateDraroroStatus(this Device device, byte[] status)
        {
            if (status.Length > 3)
            {
                // Bit 0 of byte 2 clear means the buzzer is reported as None. When it is set, bit
                // 0 of byte 1 enables the buzzer and bit 1 picks ThresholdOnce over ThresholdEach.
                if ((status[2] & 0x01) == 0)
                {
                    device.BuzzerStatus = BuzzerStatus.None;
                    }
                    else
                {
                    var enabled = (status[1] & 0x01) > 0;
                    if (enabled)
                    {
                        device.BuzzerStatus = (status[1] & 0x02) > 0 ? BuzzerStatus.ThresholdOnce : BuzzerStatus.ThresholdEach;
                    }
                    else
                    {
                        device.BuzzerStatus = BuzzerStatus.Off;
                    }
                }

                device.BLERange = ((status[2] & 0x02) >> 1) == 0 ? Models.BLERange.Normal : Models.BLERange.Extended;
                device.OpenCharacteristic = ((status[2] & 0x80) >> 7) == 0 ? OpenCharacteristic.Minimized : OpenCharacteristic.OpenFormat;
                
                // The calibration status, bits 2–3 of byte 1, is taken only from payloads of 5 or
                // more bytes; a 4-byte payload keeps the earlier value.
                if (status.Length > 4)
                {
                    var calibrationByte = (status[1] & 0b0000_1100) >> 2;
                    device.CalibrationStatus = (DeviceCalibrationStatus)calibrationByte;
                }
                
                device.AutomaticCalibrationEnabled = (status[1] & 0x80) > 0;
                device.LoRaEnabled = (status[1] & 0x10) > 0;
                // Byte 1 bit 5 set means Celsius; for example 0x61 gives Celsius, Standard
                // indication and an enabled buzzer.
                device.TemperatureUnit = (status[1] & 0x20) > 0 ? TemperatureUnit.Celsius : TemperatureUnit.Fahrenheit;
                device.ManualCalibrationProgress = status[3];

                device.CO2LevelIndication = (status[1] & 0x40) > 0 ? Co2LevelIndication.Standard : Co2LevelIndication.Reverse;
                // Standard thresholds sit at bytes 4–7 and need 8 bytes. Reverse thresholds sit at
                // bytes 8–11 and need 12; with fewer bytes the previous thresholds stay.
                if (device.CO2LevelIndication == Co2LevelIndication.Standard)
                {
                    if (status.Length >= 8)
                    {
                        device.CO2LevelYellow = BitConverter.ToUInt16(status, 4);
                        device.CO2LevelRed = BitConverter.ToUInt16(status, 6);
                    }
                }
                else if (status.Length >= 12)
                {
                    device.CO2LevelYellow = BitConverter.ToUInt16(status, 8);
                    device.CO2LevelRed = BitConverter.ToUInt16(status, 10);
                    // A red level below the yellow level turns Reverse into ReverseCustom, and the
                    // custom levels are set only on this path.
                    if (device.CO2LevelRed < device.CO2LevelYellow)
                    {
                        device.CO2LevelIndication = Co2LevelIndication.ReverseCustom;
                    }

                    device.CO2CustomLevelYellow = device.CO2LevelYellow;
                    device.CO2CustomLevelRed = device.CO2LevelRed;
                }

                device.LastUpdatedStatus = DateTime.Now;
            }
        }

        /// <summary>
        /// Finds the Device wrapping this platform object by reference. Clearing
        /// SupportLastMeasurementTime stops later task lists from including measurement-time reads
        /// and removes LMT from full data logs.
        /// </summary>
        public static void MarkLegacyDevice(IDevice devObject)
        {
            var dev = DeviceList.Current.FirstOrDefault(d => d.DeviceObject == devObject);
            if (dev != null)
            {
                dev.SupportLastMeasurementTime = false;
            }
        }

        /// <summary>
        /// The result depends only on whether the platform currently reports the device as Paired.
        /// </summary>
        public static bool PairingIsValid(this IDevice device, BleException exception)
        {
                return device.PairingStatus == PairingStatus.Paired;
            }
        
        /// <summary>
        /// Values after 1 count up by one, so CBATTErrorReadNotPermitted is 2 and
        /// CBATTErrorInsufficientResources is 17. Inserting or reordering members changes the
        /// meaning of any integer cast to this enum.
        /// </summary>
        public enum CBATTError
        {
            CBATTErrorSuccess = 0,
            CBATTErrorInvalidHandle = 1,
            CBATTErrorReadNotPermitted,
            CBATTErrorWriteNotPermitted,
            CBATTErrorInvalidPdu,
            CBATTErrorInsufficientAuthentication,
            CBATTErrorRequestNotSupported,
            CBATTErrorInvalidOffset,
            CBATTErrorInsufficientAuthorization,
            CBATTErrorPrepareQueueFull,
            CBATTErrorAttributeNotFound,
            CBATTErrorAttributeNotLong,
            CBATTErrorInsufficientEncryptionKeySize,
            CBATTErrorInvalidAttributeValueLength,
            CBATTErrorUnlikelyError,
            CBATTErrorInsufficientEncryption,
            CBATTErrorUnsupportedGroupType,
            CBATTErrorInsufficientResources,
        }
    }
}
