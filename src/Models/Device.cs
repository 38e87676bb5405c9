/*
 * Holds the app-side model of one Bluetooth sensor: its identity, firmware and hardware info,
 * latest readings, CO2 thresholds and four full-history charts, and raises change notifications
 * through ObservableProperties. Most settings setters also write the new value to the device's
 * stored row through a short-lived DatabaseContext keyed by Name. The Loading flag suppresses
 * those writes while the database constructor copies a stored row in. Connection status, firmware
 * support and DFU mode combine into BLEReady and CanMeasure, which gate chart queries and the poll
 * timing in GetSecondsTillRead. A lock-guarded list queues BLE tasks, and ChartsData aligns the
 * four charts into a localized CSV that ShareData writes to the cache folder and hands to the
 * share sheet.
 */
using Plugin.BluetoothLE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZalsaRio.Services;
using Xamarin.Essentials;
using I18NPortable;
using System.IO;
using System.Diagnostics;
using Exception = System.Exception;
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using ZalsaRio.Views;
using UnitsNet.Units;
using Microsoft.AppCenter.Crashes;
using DLToolkit.Forms.Controls;
using ZalsaRio.Database;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Collections;

namespace ZalsaRio.Models
{
    /// <summary>
    /// Every persisting setter opens DatabaseContext with the current Name, so the stored row a
    /// change lands in follows whatever Name holds at that moment.
    /// </summary>
    public class Device : ObservableProperties
    {

        private String name = "";

        public String Name
        {
            get { return name; }
            set
            {
                // Changing Name also notifies DisplayText, because DisplayText falls back to Name
                // when DisplayName is empty.
                SetProperty(ref name, value, () =>
                {
                    OnPropertyChanged(nameof(DisplayText));
                });
            }
        }

        /// <summary>
        /// True only while the database constructor copies stored values in; setters check it so
        /// they do not write those same values straight back.
        /// </summary>
        private bool Loading { get; set; }

        public Preferences Preferences { get; private set; }

        /// <summary>
        /// Raised when a new, known firmware version is written to the row; nothing in this class
        /// clears it again.
        /// </summary>
        public bool BluetoothServiceRefreshRequired;

        /// <summary>
        /// Creates a blank device with empty charts and reads no database row; Loading stays false,
        /// so later setter calls persist right away.
        /// </summary>
        public Device(Preferences preferences)
        {
            this.Preferences = preferences;
            CreateCharts();
        }

        /// <summary>
        /// Copies a stored row into the model. The charts are created first, and Name is set before
        /// the other fields. Firmware is assigned before the custom CO2 levels. Its setter resets
        /// custom levels to 500 and 300 for firmware older than 0.4.1, and the lines below then
        /// replace them with the stored values.
        /// </summary>
        public Device(ZalsaRio.Database.Device databaseDevice, Preferences preferences)
        {
            Loading = true;
            this.Preferences = preferences;
            CreateCharts();
            Name = databaseDevice.Name;
            Id = databaseDevice.DeviceId;
            DisplayName = databaseDevice.DisplayName;
            Hardware = databaseDevice.HardwareVersion;
            SerialNumber = databaseDevice.SerialNumber;
            Firmware = Constants.GetVersion(databaseDevice.FirmwareVersion);
            LastOpenedChartType = databaseDevice.LastOpenedFullGraph;
            CO2LevelIndication = databaseDevice.Co2Indication;
            CO2LevelYellow = databaseDevice.Co2Yellow;
            CO2LevelRed = databaseDevice.Co2Red;
            CO2CustomLevelYellow = databaseDevice.Co2CustomYellow;
            CO2CustomLevelRed = databaseDevice.Co2CustomRed;
            MeasurementInterval = databaseDevice.Interval;
            BuzzerStatus = databaseDevice.Buzzer;
            BLERange = databaseDevice.BLEMode;
            OpenCharacteristic = databaseDevice.OpenChar;
            // The row keeps LoRa as an integer; only 1 maps to true, so 0 or any other number
            // reads as disabled.
            LoRaEnabled = databaseDevice.LoRa == 1 ? true : false;
            Loading = false;
        }

        /// <summary>
        /// Defaults to the tick count of DateTime.MinValue, which is 0.
        /// </summary>
        public long ConnectTicks { get; set; } = DateTime.MinValue.Ticks;

        private Chart co2ChartFull;
        private Chart temperatureChartFull;
        private Chart humidityChartFull;
        private Chart pressureChartFull;

        public Chart CO2ChartFull { 
            get { return co2ChartFull; } 
            set { SetProperty(ref co2ChartFull, value); } 
        }

        public Chart TemperatureChartFull
        {
            get { return temperatureChartFull; }
            set { SetProperty(ref temperatureChartFull, value); }
        }

        public Chart HumidityChartFull
        {
            get { return humidityChartFull; }
            set { SetProperty(ref humidityChartFull, value); }
        }

        public Chart PressureChartFull
        {
            get { return pressureChartFull; }
            set { SetProperty(ref pressureChartFull, value); }
        }
        private MeasurementType lastOpenedChartType = MeasurementType.Co2;
        public MeasurementType LastOpenedChartType
        {
            get
            {
                return lastOpenedChartType;
            }
            set
            {
                // Stores the chosen full graph in the row, except during loading, when the value
                // has just been read from that row.
                SetProperty(ref lastOpenedChartType, value, () =>
                {
                    if (!Loading)
                    {
                        using (DatabaseContext database = new DatabaseContext(Name, false))
                        {
                            database.device.LastOpenedFullGraph = value;
                        }
                    }
                });
            }
        }

        public Object GraphsDataSwapLock = new Object();

        /// <summary>
        /// All four charts get a back reference to this device. Other members use them without null
        /// checks, which is why both constructors call this first.
        /// </summary>
        private void CreateCharts()
        {
            CO2ChartFull = new Chart(this, MeasurementType.Co2);
            TemperatureChartFull = new Chart(this, MeasurementType.Temperature);
            HumidityChartFull = new Chart(this, MeasurementType.Humidity);
            PressureChartFull = new Chart(this, MeasurementType.Pressure);
        }

        /// <summary>
        /// Asks the chart for the given measurement which index it still lacks, but only when
        /// BLEReady. When the device cannot talk over BLE, or the measurement matches no case, the
        /// result is 0.
        /// </summary>
        public ushort MissingGraphIndex(MeasurementType measurement)
        {
            if (BLEReady())
            {
                switch (measurement)
                {
                    case MeasurementType.Temperature:
                        return TemperatureChartFull.MissingIndex();
                    case MeasurementType.Humidity:
                        return HumidityChartFull.MissingIndex();
                    case MeasurementType.Pressure:
                        return PressureChartFull.MissingIndex();
                    case MeasurementType.Co2:
                        return CO2ChartFull.MissingIndex();
                }
            }
            return 0;
        }

        public int FullGraphCount
        {
            get
            {
                if (BLEReady())
                {
                    // Counts charts, 0 to 4, with a meaning that depends on the link. When
                    // BLEReady, a chart counts once it no longer reports ShouldUpdate. Otherwise,
                    // a chart counts if it holds cached data. For example, on a ready device where
                    // only the CO2 chart still needs updating, the sum is 1 + 0 + 1 + 1 = 3.
                    return (TemperatureChartFull.ShouldUpdate() ? 0 : 1) + (CO2ChartFull.ShouldUpdate() ? 0 : 1) +
                           (PressureChartFull.ShouldUpdate() ? 0 : 1) + (HumidityChartFull.ShouldUpdate() ? 0 : 1);
                } else
                {
                    return (TemperatureChartFull.HasCachedData ? 1 : 0) + (CO2ChartFull.HasCachedData ? 1 : 0) +
                           (PressureChartFull.HasCachedData ? 1 : 0) + (HumidityChartFull.HasCachedData ? 1 : 0);
                }
            }
        }

        public bool HasGraphData(MeasurementType measurement)
        {
            // GetChart yields null for an unmatched measurement, and the null-conditional turns
            // that into false.
            return GetChart(measurement)?.HasData ?? false;
        }

        public Action<float> OnProgressAction(MeasurementType measurement)
        {
            // The chart is looked up once, when this method runs. The returned callback keeps
            // writing progress to that same Chart object even if the property is later given a new
            // one.
            var chart = GetChart(measurement);
            return (float progress) =>
            {
                chart.Progress = progress;
            };
        }

        /// <summary>
        /// Maps each measurement to its full chart; any value outside the four listed cases returns
        /// null.
        /// </summary>
        public Chart GetChart(MeasurementType measurement)
        {
            switch (measurement)
            {
                case MeasurementType.Temperature:
                    return TemperatureChartFull;
                case MeasurementType.Humidity:
                    return HumidityChartFull;
                case MeasurementType.Pressure:
                    return PressureChartFull;
                case MeasurementType.Co2:
                    return CO2ChartFull;
            }
            return null;
        }

        public static bool operator <(Device dev1, Device dev2)
        {
            // Ordering is left entirely to Extensions.Compare; a negative result means dev1 sorts
            // first.
            return Extensions.Compare(dev1, dev2) < 0;
        }

        public static bool operator >(Device dev1, Device dev2)
        {
            return Extensions.Compare(dev1, dev2) > 0;
        }

        public override string ToString()
        {
            return $"Device [Name: {Name}, DisplayName: {DisplayName}, Conn:{ConnectionStatus.ToString()}, Cali:{CalibrationStatus.ToString()}]";
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_', so the display text
        /// can serve as a file name.
        /// </summary>
        private String SanitizedName(String name)
        {
            foreach ( var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return name;
        }

        private const string separator = ",";

        /// <summary>
        /// Builds the CSV export from a localized header and one row per aligned sample, and
        /// returns the rows together with the end time of the exported window.
        /// </summary>
        private (List<string> csv, DateTime timeEnd) ChartsData()
        {
            var csv = new List<string>();
            // Header columns are time, CO2, temperature, humidity and pressure, with temperature
            // and pressure labelled in the user's chosen units.
            csv.Add(I18N.Current["csvTime"] + "," + I18N.Current["co2"] + "(ppm)," + 
                I18N.Current["temperature"] + "(" + Preferences.Temperature.ToChar() +")," +
                I18N.Current["humidity"] + "(%)," + 
                I18N.Current["pressure"] + "(" + Preferences.Pressure.ToString() + ")");

            // Each value is wrapped in double quotes, so a culture whose decimal separator is a
            // comma still yields one CSV field per value. Pressure takes its number of decimals
            // from the chosen pressure unit.
            var formats = new Dictionary<MeasurementType, String>()
            {
                { MeasurementType.Co2, "\"{0:F0}\"" },
                { MeasurementType.Humidity, "\"{0:F0}\"" },
                { MeasurementType.Pressure, "\"{0:F" + Preferences.Pressure.Precision() + "}\"" },
                { MeasurementType.Temperature, "\"{0:F1}\"" },
            };

            // Pressure is held in pascals and temperature in Celsius, so both are converted to the
            // user's units before export. CO2 and humidity are exported as stored.
            var charts = new Dictionary<MeasurementType, Dictionary<long, float>>()
            {
                { MeasurementType.Co2, CO2ChartFull.ChartData() },
                { MeasurementType.Humidity, HumidityChartFull.ChartData() },
                { MeasurementType.Pressure, PressureChartFull.ChartData().ToDictionary(item => item.Key, item => (float)Preferences.Pressure.FromPa(item.Value))},
                { MeasurementType.Temperature, TemperatureChartFull.ChartData().ToDictionary(item => item.Key, item => (float)Preferences.Temperature.FromCelsius(item.Value))},
            };

            // The window covers only the span all four charts share. The start is the latest of
            // the four first timestamps, and the end is the earliest of the four last timestamps.
            // For example, CO2 keys from 1000 to 2000 and temperature keys from 1010 to 1990 give
            // a start of 1010 and an end of 1990.
            var maxBeginTime = charts.ToDictionary(item => item.Key, item => item.Value.Keys.Min()).Values.Max();
            var minEndTime = charts.Values.Select(item => item.Keys.Max()).Min();
            // Samples up to 30 seconds beyond either edge are kept, so with the numbers above,
            // keys above 980 and below 2020 pass. Each series is then sorted by time and reduced
            // to a plain array indexed by row.
            var values = charts.ToDictionary(item => item.Key, item => item.Value.Where(kv => kv.Key > maxBeginTime - 30 && kv.Key < minEndTime + 30).OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray());

            // The CO2 series sets the row count. Row i is stamped start plus i measurement
            // intervals rather than with its own key, so with a 60 second interval, row 3 gets
            // start + 180.
            for (var i = 0; i < values[MeasurementType.Co2].Length; i++)
            {
                var line = new StringBuilder(Converters.UnixToDateTime(maxBeginTime + i * MeasurementInterval.Seconds()).ToString());
                // A row where all four values are NaN becomes a calibration row: the localized
                // label goes in the CO2 column, and three empty fields keep the five-column
                // layout.
                if (Single.IsNaN(values[MeasurementType.Co2][i]) && 
                    Single.IsNaN(values[MeasurementType.Humidity][i]) && 
                    Single.IsNaN(values[MeasurementType.Pressure][i]) && 
                    Single.IsNaN(values[MeasurementType.Temperature][i]))
                {
                    line.Append("," + I18N.Current["calibration"] + ",,,");
                }
                else
                {
                    // Columns follow the declaration order of MeasurementType, so that order has
                    // to agree with the header built above. A single NaN value is written as the
                    // out-of-range text.
                    foreach (MeasurementType measure in Enum.GetValues(typeof(MeasurementType)))
                    {
                        line.Append(',');
                        var value = values[measure][i];
                        if (Single.IsNaN(value))
                        {
                            line.Append(I18N.Current["outOfRange"]);
                        } else
                        {
                            line.AppendFormat(formats[measure], value);
                        }
                    }
                }
                csv.Add(line.ToString());
            }

            // The returned time is the end of the exported window, one interval past the last row.
            return (csv, Converters.UnixToDateTime(maxBeginTime + values[MeasurementType.Co2].Length * MeasurementInterval.Seconds()));
        }

        /// <summary>
        /// Function that allow user to share data by saving it as file and showing share dialog
        /// </summary>
        public async Task ShareData()
        {
            var (csv, timeEnd) = ChartsData();
            // The end time is formatted with underscores instead of colons, because colons are not
            // valid in file names on every platform.
            var fileName = SanitizedName(DisplayText) + "_" + timeEnd.ToString("yyyy-MM-ddTHH_mm_ss") + ".csv";
            var filePath = Path.Combine(FileSystem.CacheDirectory, fileName);

            // WriteAllLines creates or truncates the file, so an earlier export with the same name
            // is overwritten.
            File.WriteAllLines(filePath, csv);

            // The 1x1 rectangle at the origin gives the share sheet an anchor on platforms that
            // present it as a popover.
            await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest
            {
                Title = String.Format(I18N.Current["shareFormatted"], DisplayText),
                File = new ShareFile(filePath),
                PresentationSourceBounds = new System.Drawing.Rectangle(0, 0, 1, 1)
            });
            
        }

        public double GetSecondsTillRead()
        {
            // Collects the seconds left until each kind of read: the status read, the live
            // measurement read and each of the four chart updates. The smallest one wins, and a
            // negative result means a read is already overdue.
            var attempts = new double[] { SecondsTillStatusRead(), SecondsTillMeasurementsRead(),
                    CO2ChartFull.SecondsTillUpdate(), TemperatureChartFull.SecondsTillUpdate(),
                    HumidityChartFull.SecondsTillUpdate(), PressureChartFull.SecondsTillUpdate() };
            if (BLEReady())
            {
                return attempts.Min();
            }
            // When the device is not BLEReady, a fixed 60 seconds is returned instead of the
            // computed minimum.
            return 60;
        }

        private String displayName = "";
        private Guid id = Guid.Empty;
        private int rssi = 0;
        private Version firmware = Constants.UnknownFirmware;
        private String hardware = "";
        private String serialNumber = "";
        private DeviceConnectionStatus connectionStatus = DeviceConnectionStatus.OutOfRange;

        public String DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                // The row is written only for a real change outside loading, and before
                // SetProperty stores the value. DisplayText is notified too, because it prefers a
                // non-empty DisplayName.
                if (!Loading && displayName != value)
                {
                    using (DatabaseContext database = new DatabaseContext(Name, false))
                    {
                        database.device.DisplayName = value;
                    }
                }
                SetProperty(
                    ref displayName,
                    value,
                    () =>
                    {
                        OnPropertyChanged(nameof(DisplayText));
                    }
                );
            }
        }

        public String DisplayText
        {
            get
            {
                // Shows the user's DisplayName when it is neither null nor empty; otherwise shows
                // the advertised Name.
                return !String.IsNullOrEmpty(DisplayName) ? DisplayName : Name;
            }
        }

        public Guid Id { 
            get
            {
                return id;
            }
            set
            {
                SetProperty(ref id, value);
            }
        }

        public int RSSI {
            get
            {
                return rssi;
            }
            set
            {
                SetProperty(ref rssi, value);
            }
        }

        public Version Firmware { 
            get
            {
                return firmware;
            }
            set
            {
                if (firmware != value)
                {
                    // A new version first recomputes FirmwareSupported. A null version leaves it
                    // unknown; otherwise it is true when the version is at least
                    // Constants.MinimalSupportedFirmware, which also re-announces CanMeasure.
                    if (value == null)
                    {
                        FirmwareSupported = null;
                    }
                    else
                    {
                        FirmwareSupported = value >= Constants.MinimalSupportedFirmware;
                    }
                    // The new version is persisted, and BluetoothServiceRefreshRequired is raised,
                    // only when all of these hold: a previous version is set, the new one is
                    // non-null and not UnknownFirmware, and the model is not loading.
                    if ((firmware != null || firmware == Constants.UnknownFirmware) && value != null && value != Constants.UnknownFirmware && !Loading)
                    {
                        using (DatabaseContext database = new DatabaseContext(Name, false))
                        {
                            database.device.FirmwareVersion = value.ToString();
                            BluetoothServiceRefreshRequired = true;
                        }
                    }
                    SetProperty(ref firmware, value, 
                        () =>
                        {
                            // Firmware older than 0.4.1 gets custom CO2 thresholds of 500 for
                            // yellow and 300 for red, which their own setters persist unless
                            // loading. IsInDFUMode is then re-announced.
                            if (!value.AtLeast("0.4.1"))
                            {
                                CO2CustomLevelYellow = 500;
                                CO2CustomLevelRed = 300;
                            }
                            OnPropertyChanged(nameof(IsInDFUMode));
                        });
                }
            }
        }

        public String Hardware
        {
            get
            {
                return hardware;
            }
            set
            {
                // Writes only on an actual change outside loading. Hardware also selects the
                // formula used in CalibrationTimeLeft.
                if (hardware != value)
                {
                    if (!Loading)
                    {
                        using (DatabaseContext database = new DatabaseContext(Name, false))
                        {
                            database.device.HardwareVersion = value;
                        }
                    }
                    SetProperty(ref hardware, value);
                }
            }
        }

        protected IDisposable DeviceStatusDebugDispose;

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped from non-debug
        /// builds. Each call disposes the previous subscription first, so at most one is held.
        /// </summary>
        [Conditional("DEBUG")]
        private void MonitorStatus(Plugin.BluetoothLE.IDevice device)
        {
            DeviceStatusDebugDispose?.Dispose();
            if (device != null)
            {
                DeviceStatusDebugDispose = device.WhenStatusChanged().Subscribe((ConnectionStatus status) => {
                });
            }
        }

        ~Device()
        {
            // Releases any debug status subscription still held when the object is collected.
            DeviceStatusDebugDispose?.Dispose();
        }

        private Plugin.BluetoothLE.IDevice deviceObject;

        public Plugin.BluetoothLE.IDevice DeviceObject
        {
            get
            {
                return deviceObject;
            }
            set
            {
                SetProperty(ref deviceObject, value);
            }
        }

        private bool isInDFUMode = false;

        /// <summary>
        /// Virtual, so a derived type can supply its own value. Entering DFU mode clears the live
        /// readings, and CanMeasure is re-announced on both entering and leaving.
        /// </summary>
        public virtual Boolean IsInDFUMode {
            get
            {
                return isInDFUMode;
            }
            set
            {
                SetProperty(ref isInDFUMode, value, () =>
                {
                    if (value)
                    {
                        InvalidateMeasurments();
                    }
                    OnPropertyChanged(nameof(CanMeasure));
                });
            }
        }

        public String SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                // Unlike DisplayName and Hardware, this writes to the row on every assignment
                // outside loading, even when the value is unchanged.
                if (!Loading)
                {
                    using (DatabaseContext database = new DatabaseContext(Name, false))
                    {
                        database.device.SerialNumber = value;
                    }
                }
                SetProperty(ref serialNumber, value);
            }
        }

        private RefreshInterval measurementInterval;

        public RefreshInterval MeasurementInterval
        {
            get
            {
                return measurementInterval;
            }
            set
            {
                SetProperty(
                    ref measurementInterval,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Interval = value;
                            }
                        }
                        // The interval also sets the Recent window in UpdateMeasurementState, so
                        // the state is re-evaluated after a change, including during loading.
                        UpdateMeasurementState();
                    }
                );
            }
        }
        public DeviceConnectionStatus ConnectionStatus
        {
            get
            {
                return connectionStatus;
            }
            set
            {
                SetProperty(
                    ref connectionStatus,
                    value,
                    () =>
                    {
                        // A connection change re-evaluates MeasurementState; CanConnect and
                        // BLEReady read this status directly.
                        UpdateMeasurementState();
                    }
                );
            }
        }

        private DeviceCalibrationStatus calibrationStatus = DeviceCalibrationStatus.CO2_CAL_DONE;
        public virtual DeviceCalibrationStatus CalibrationStatus {
            get
            {
                return calibrationStatus;
            }
            set
            {
                SetProperty(ref calibrationStatus, value,
                    () =>
                    {
                        // Any calibration state other than CO2_CAL_DONE clears the live readings
                        // until the calibration finishes.
                        if (value != DeviceCalibrationStatus.CO2_CAL_DONE)
                        {
                            InvalidateMeasurments();
                        }
                        OnPropertyChanged(nameof(CanMeasure));
                    });
            }
        }

        private DateTime lastScanInfo;

        public DateTime LastScanInfo
        {
            get
            {
                return lastScanInfo;
            }
            set
            {
                SetProperty(
                    ref lastScanInfo,
                    value,
                    () =>
                    {
                        // Each new scan time re-evaluates MeasurementState, although that state
                        // depends only on LastMeasurementUpdate and the interval.
                        UpdateMeasurementState();
                    }
                );
            }
        }

        public Boolean CanConnect()
        {
            // Any status except OutOfRange counts as connectable.
            return ConnectionStatus != DeviceConnectionStatus.OutOfRange;
        }

        private Boolean? firmwareSupported = null;

        public Boolean? FirmwareSupported
        {
            get
            {
                return firmwareSupported;
            }
            set
            {
                SetProperty(ref firmwareSupported, value, () =>
                {
                    OnPropertyChanged(nameof(CanMeasure));
                });
            }
        }

        public Boolean CanMeasure
        {
            get
            {
                // Unknown firmware support (null) does not block measuring here. BLEReady, by
                // contrast, needs FirmwareSupported to be exactly true.
                return CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_DONE && !IsInDFUMode && FirmwareSupported != false;
            }
        }

        /// <summary>
        /// Pending BLE tasks for this device. Every access locks the list itself, so adds and pops
        /// from several threads do not interleave.
        /// </summary>
        readonly List<BLETask> priorityTasks = new List<BLETask>();

        public void AddOrReplaceTask(BLETask task)
        {
            lock (priorityTasks)
            {
                // Removes every entry equal to the task under BLETask's == operator, then appends
                // the new one. A repeated request therefore replaces the queued one instead of
                // piling up.
                priorityTasks.RemoveAll(item => item == task);
                priorityTasks.Add(task);
            }
        }

        public int PriorityTasksCount()
        {
            lock (priorityTasks)
            {
                return priorityTasks.Count;
            }
        }

        public BLETask PopTask()
        {
            lock (priorityTasks)
            {
                // Picks the task with the greatest CreateTicks, which is the most recently
                // created, so the newest request runs first. OrderByDescending is stable, so when
                // two ticks are equal the earlier list entry wins. An empty list gives null.
                var task = priorityTasks.OrderByDescending(t => t, Comparer<BLETask>.Create((x, y) => x.CreateTicks > y.CreateTicks ? 1 : x.CreateTicks < y.CreateTicks ? -1 : 0)).FirstOrDefault();
                if (task != null)
                {
                    priorityTasks.Remove(task);
                }
                return task;
            }
        }

        public void PushTask(BLETask task)
        {
            lock (priorityTasks)
            {
                // Adds the task only if no equal one is queued; unlike AddOrReplaceTask, the
                // existing entry keeps its place.
                if (!priorityTasks.Exists(t => t == task))
                {
                    priorityTasks.Add(task);
                }
            }
        }

        /// <summary>
        /// Check if we can do actual communication with this particular device
        /// </summary>
        public Boolean BLEReady()
        {
            // All three must hold. Null firmware support counts as not ready here, although
            // CanMeasure lets it pass.
            return CanConnect() && !IsInDFUMode && FirmwareSupported == true;
        }

        private KeyValuePair<double, double>? bigGraphZoomedRange = null;

        /// <summary>
        /// A plain field-backed property with no change notification, so setting it does not update
        /// bindings.
        /// </summary>
        public KeyValuePair<double, double>? BigGraphZoomedRange
        {
            get
            {
                return bigGraphZoomedRange;
            }
            set
            {
                bigGraphZoomedRange = value;
            }
        }

        /// <summary>
        /// NaN marks a reading that is missing or invalidated; the *Valid properties test exactly
        /// this.
        /// </summary>
        private float temperature = float.NaN;
        private float pressure = float.NaN;
        private float humidity = float.NaN;
        private float co2 = float.NaN;
        private string co2Color = "Transparent";


        public float Temperature { get
            {
                return temperature;
            }
            set
            {
                SetProperty(ref temperature, value, () =>
                {
                    OnPropertyChanged(nameof(TemperatureValid));
                });
            }
        }

        public float Pressure
        {
            get
            {
                return pressure;
            }
            set
            {
                SetProperty(ref pressure, value, () =>
                {
                    OnPropertyChanged(nameof(PressureValid));
                });
            }
        }

        public float Humidity
        {
            get
            {
                return humidity;
            }
            set
            {
                SetProperty(ref humidity, value, () =>
                {
                    OnPropertyChanged(nameof(HumidityValid));
                });
            }
        }

        public float Co2
        {
            get
            {
                return co2;
            }
            set
            {
                SetProperty(ref co2, value, () =>
                {
                    OnPropertyChanged(nameof(Co2Valid));
                });
            }
        }

        private CO2LevelStatusColor cO2LevelStatusColor;

        public CO2LevelStatusColor CO2LevelStatusColor
        {
            get
            {
                return cO2LevelStatusColor;
            }
            set
            {
                SetProperty(ref cO2LevelStatusColor, value);
                // Setting the level also recomputes the CO2Color string through ToColor, so the
                // two stay in step.
                CO2Color = value.ToColor();
            }
        }

        public string CO2Color
        {
            get 
            {
                return co2Color;
            }
            set
            {
                SetProperty(ref co2Color, value);
            }
        }

        public TemperatureUnit TemperatureUnit;

        private int batteryLevel;

        public int BatteryLevel
        {
            get
            {
                return batteryLevel;
            }
            set
            {
                SetProperty(ref batteryLevel, value);
                // Any assignment, including 0, marks the battery reading valid; nothing in this
                // class sets BatteryValid back to false.
                BatteryValid = true;
                OnPropertyChanged(nameof(BatteryValid));
            }
        }

        public Boolean BatteryValid
        {
            get;
            private set;
        }

        private MeasurementStateEnum measurementState = MeasurementStateEnum.NotMeasuring;
        public MeasurementStateEnum MeasurementState {
            get
            {
                return measurementState;
            }
            set
            {
                SetProperty(ref measurementState, value);
            }
        }

        private void UpdateMeasurementState()
        {
            // The state is Recent while the last measurement is no older than two measurement
            // intervals, and NotMeasuring otherwise. With a 60 second interval, an update 100
            // seconds ago is Recent, and one 130 seconds ago is not.
            MeasurementState = DateTime.UtcNow <= LastMeasurementUpdate.AddSeconds(MeasurementInterval.Seconds() * 2) ? MeasurementStateEnum.Recent : MeasurementStateEnum.NotMeasuring;
        }

        public Boolean TemperatureValid => !Single.IsNaN(Temperature);

        public Boolean PressureValid => !Single.IsNaN(Pressure);
        
        public Boolean HumidityValid => !Single.IsNaN(Humidity);

        public Boolean Co2Valid => !Single.IsNaN(Co2);

        /// <summary>
        /// Resets the four readings to NaN, which turns each *Valid property false, and sets the
        /// CO2 color to NoColor.
        /// </summary>
        public void InvalidateMeasurments()
        {
            Temperature = Single.NaN;
            Pressure = Single.NaN;
            Humidity = Single.NaN;
            Co2 = Single.NaN;
            CO2LevelStatusColor = CO2LevelStatusColor.NoColor;
        }

        private DateTime lastMeasurementUpdate = DateTime.MinValue;

        public DateTime LastMeasurementUpdate
        {
            get
            {
                return lastMeasurementUpdate;
            }
            set
            {
                SetProperty(ref lastMeasurementUpdate, value, () =>
                {
                    UpdateMeasurementState();
                });
            }
        }

        private Boolean supportLastMeasurementTime = true;

        public Boolean SupportLastMeasurementTime
        {
            get
            {
                return supportLastMeasurementTime;
            }
            set
            {
                // Only a false assignment has an effect: it sets the flag to whether the firmware
                // is at least 0.2.4. Assigning true changes nothing.
                if (value == false)
                {
                    supportLastMeasurementTime = Firmware.AtLeast("0.2.4");
                }
            }
        }

        public Boolean NeedToRefreshMeasurements
        {
            get
            {
                return SecondsTillMeasurementsRead() < 0;
            }
        }

        private double SecondsTillMeasurementsRead()
        {
            // Readings are due one interval plus 2 seconds after the last update, and Off counts
            // as 60 seconds. For a 120 second interval and an update 100 seconds ago, 122 - 100 =
            // 22 seconds remain. A negative value means overdue, which NeedToRefreshMeasurements
            // reports.
            var interval = MeasurementInterval == RefreshInterval.Off ? 60 : MeasurementInterval.Seconds();
            return (LastMeasurementUpdate.AddSeconds(interval + 2) - DateTime.UtcNow).TotalSeconds;
        }

        private Boolean loRaEnabled = false;

        public Boolean LoRaEnabled
        {
            get
            {
                return loRaEnabled;
            }
            set
            {
                SetProperty(
                    ref loRaEnabled,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                // Stored as 1 or 0 to match the integer column that the database
                                // constructor reads back.
                                database.device.LoRa = value ? 1 : 0;
                            }
                        }
                    }
                );
            }
        }

        private BuzzerStatus buzzerStatus;

        public BuzzerStatus BuzzerStatus { 
            get
            {
                return buzzerStatus;
            }
            set
            {
                SetProperty(ref buzzerStatus, value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Buzzer = value;
                            }
                        }
                    }
                );
            }
        }

        private Boolean automaticCalibrationEnabled = false;

        public Boolean AutomaticCalibrationEnabled
        {
            get
            {
                return automaticCalibrationEnabled;
            }
            set
            {
                SetProperty(ref automaticCalibrationEnabled, value);
            }
        }

        private Co2LevelIndication cO2LevelIndication;

        public Co2LevelIndication CO2LevelIndication {
            get
            {
                return cO2LevelIndication;
            }
            set
            {
                SetProperty(
                    ref cO2LevelIndication,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Co2Indication = value;
                            }
                        }
                    }
                );
            }
        }

        private int cO2LevelYellow;

        public int CO2LevelYellow { 
            get 
            {
                return cO2LevelYellow;
            } 
            set
            {
                SetProperty(
                    ref cO2LevelYellow,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Co2Yellow = value;
                            }
                        }
                    }
                );
           }
        }

        private int cO2LevelRed;

        public int CO2LevelRed
        {
            get
            {
                return cO2LevelRed;
            }
            set
            {
                SetProperty(
                    ref cO2LevelRed,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Co2Red = value;
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// The defaults of 800 and 1000 apply until a stored value, or the old-firmware reset in
        /// the Firmware setter, replaces them.
        /// </summary>
        private int cO2CustomLevelYellow = 800;

        public int CO2CustomLevelYellow
        {
            get
            {
                return cO2CustomLevelYellow;
            }
            set
            {
                SetProperty(
                    ref cO2CustomLevelYellow,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Co2CustomYellow = value;
                            }
                        }
                    }
                );
            }
        }

        private int cO2CustomLevelRed = 1000;

        public int CO2CustomLevelRed
        {
            get
            {
                return cO2CustomLevelRed;
            }
            set
            {
                SetProperty(
                    ref cO2CustomLevelRed,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.Co2CustomRed = value;
                            }
                        }
                    }
                );
            }
        }

        private OpenCharacteristic openCharacteristic;

        public OpenCharacteristic OpenCharacteristic
        {
            get
            {
                return openCharacteristic;
            }
            set
            {
                SetProperty(
                    ref openCharacteristic,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.OpenChar = value;
                            }
                        }
                    }
                );
            }
        }

        private BLERange bleRange;

        public BLERange BLERange
        {
            get
            {
                return bleRange;
            }
            set
            {
                SetProperty(
                    ref bleRange,
                    value,
                    () =>
                    {
                        if (!Loading)
                        {
                            using (DatabaseContext database = new DatabaseContext(Name, false))
                            {
                                database.device.BLEMode = value;
                            }
                        }
                    }
                );
            }
        }

        private DateTime lastUpdatedStatus = DateTime.MinValue;
        public DateTime LastUpdatedStatus
        {
            get
            {
                return lastUpdatedStatus;
            }
            set 
            {
                SetProperty(ref lastUpdatedStatus, value);
            }
        }

        public Boolean NeedToRefreshDraroroStatus
        {
            get
            {
                return SecondsTillStatusRead() < 0;
            }
            // Any assignment, whatever its value, backdates LastUpdatedStatus by one day. That
            // leaves SecondsTillStatusRead negative in both of its branches, so the getter reports
            // that a status read is due.
            set
            {
                LastUpdatedStatus = DateTime.Now.AddDays(-1);
            }
        }

        public Boolean HasDraroroStatus
        {
            get
            {
                // An unknown interval (Null) is treated as the device reporting no status.
                return MeasurementInterval != RefreshInterval.Null;
            }
        }

        private int manualCalibrationProgress = 0;
        public int ManualCalibrationProgress
        {
            get
            {
                return manualCalibrationProgress;
            }
            set
            {
                SetProperty(ref manualCalibrationProgress, value);
            }
        }

        private DateTime lastCO2Calibration = DateTime.MinValue;

        public DateTime LastCO2Calibration
        {
            get => lastCO2Calibration;
            set
            {
                // A new calibration time schedules the next calibration read one hour ahead and
                // notifies the derived text.
                SetProperty(ref lastCO2Calibration, value, () => { NextCalibrationRead = DateTime.Now.AddHours(1); OnPropertyChanged(nameof(LastCO2CalibrationText)); });
            }
        }

        public DateTime NextCalibrationRead { get; set; } = DateTime.Now;

        public string LastCO2CalibrationText
        {
            get
            {
                return GetCO2CalibrationText();
            }
        }

        private String GetCO2CalibrationText()
        {
            // Special DateTime values carry meanings instead of dates. MinValue gives an empty
            // text and MaxValue the factory text. MaxValue minus one day gives the
            // unstable-environment text, and minus two days the unexpected-error text.
            if (LastCO2Calibration == DateTime.MinValue)
            {
                return "";
            } 
            
            if (LastCO2Calibration == DateTime.MaxValue)
            {
                return I18N.Current["factory"];
            }

            if (LastCO2Calibration == DateTime.MaxValue.AddDays(-1))
            {
                return I18N.Current["CO2CalibrationUnstableEnvironment"];
            }

            if (LastCO2Calibration == DateTime.MaxValue.AddDays(-2))
            {
                return I18N.Current["CO2CalibrationUnexpectedError"];
            }
            // Otherwise the age is bucketed from coarse to fine. For example, 800 days gives 800 /
            // 365 = 2 years, 90 days gives 90 / 30 = 3 months, and 10 days gives 10 days. Anything
            // up to one day, including a date in the future, falls to the last branch.
            var dateDifference = DateTime.Now - LastCO2Calibration;
            if (dateDifference.TotalDays > 730)
            {
                return string.Format(I18N.Current["agoNYears"], (int)(dateDifference.TotalDays / 365));
            }
            else if (dateDifference.TotalDays > 365)
            {
                return string.Format(I18N.Current["agoYear"]);
            }
            else if (dateDifference.TotalDays > 60)
            {
                return string.Format(I18N.Current["agoNMonths"], (int)(dateDifference.TotalDays / 30));
            }
            else if (dateDifference.TotalDays > 30)
            {
                return string.Format(I18N.Current["agoMonth"]);
            }
            else if (dateDifference.TotalDays > 2)
            {
                return string.Format(I18N.Current["agoNDays"], (int)(dateDifference.TotalDays));
            }
            else if (dateDifference.TotalDays > 1)
            {
                return string.Format(I18N.Current["agoDay"]);
            } else
            {
                return string.Format(I18N.Current["agoLessThanDay"]);
            }
        }

        public TimeSpan CalibrationTimeLeft
        {
            get
            {
                // Estimates the remaining manual calibration time from the progress percent.
                // Hardware "6" allows 7.9 seconds per remaining percent plus 5, and other hardware
                // 15 seconds plus 4. At 40 percent, that is 60 * 7.9 + 5 = 479 seconds, or 60 * 15
                // + 4 = 904 seconds.
                if (Hardware == "6")
                {
                    return TimeSpan.FromSeconds((100 - ManualCalibrationProgress) * 7.9 + 5);
                }
                else
                {
                    return TimeSpan.FromSeconds((100 - ManualCalibrationProgress) * 15 + 4);
                }
            }
        }

        private double SecondsTillStatusRead()
        {
            // With calibration done, the status is re-read an hour after the last update; in any
            // other calibration state it is polled every 5 seconds. For a status read 20 minutes
            // ago, 2400 seconds remain in the first case.
            return CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_DONE ? (LastUpdatedStatus.AddHours(1) - DateTime.Now).TotalSeconds : (LastUpdatedStatus.AddSeconds(5) - DateTime.Now).TotalSeconds;
        }
    }
}
