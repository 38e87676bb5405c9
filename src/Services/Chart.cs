using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalsaRio.Models;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Services
{
    /// <summary>
    /// The stored history of one measurement of one sensor: unix seconds to the value in base
    /// units (ppm, °C, %, Pa), NaN where the sensor stored no valid value. New data is handed to
    /// LineChart under its DataLock, and GraphDataId is raised.
    /// </summary>
    public class Chart : ObservableProperties
    {
        private readonly Device device;
        private readonly MeasurementType measurementType;
        private readonly Dictionary<long, float> data = new Dictionary<long, float>();
        private long firstStored;

        public LineChart LineChart { get; }

        public int GraphDataId { get; private set; }

        private float progress;
        public float Progress
        {
            get => progress;
            set => SetProperty(ref progress, value);
        }

        public Chart(Device device, MeasurementType measurementType)
        {
            this.device = device;
            this.measurementType = measurementType;
            LineChart = new LineChart(device.Preferences) { Is24HourTimeFormat = !CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('h') };
        }

        public bool HasData
        {
            get
            {
                lock (LineChart.DataLock)
                {
                    return data.Count > 0;
                }
            }
        }

        public bool HasCachedData => HasData;

        private int IntervalSeconds => device.MeasurementInterval == RefreshInterval.Null ? 60 : device.MeasurementInterval.Seconds();

        private long NewestTime()
        {
            lock (LineChart.DataLock)
            {
                return data.Count > 0 ? data.Keys.Max() : 0;
            }
        }

        /// <summary>
        /// Negative once a record newer than the newest stored one should exist on the sensor.
        /// </summary>
        public double SecondsTillUpdate()
        {
            if (!HasData)
                return -1;
            return NewestTime() + IntervalSeconds + 2 - Converters.DateTimeToUnix(DateTime.UtcNow);
        }

        public bool ShouldUpdate()
        {
            return SecondsTillUpdate() < 0;
        }

        /// <summary>
        /// 0 when nothing is missing, 1 to read the whole log, else the 1-based number of the record
        /// after the newest stored one, counted from the first record the sensor keeps.
        /// </summary>
        public ushort MissingIndex()
        {
            if (!HasData)
                return 1;
            if (!ShouldUpdate())
                return 0;
            if (firstStored <= 0)
                return 1;
            var next = (long)Math.Round((double)(NewestTime() - firstStored) / IntervalSeconds) + 2;
            return next >= 1 && next <= ushort.MaxValue ? (ushort)next : (ushort)1;
        }

        public Dictionary<long, float> ChartData()
        {
            lock (LineChart.DataLock)
            {
                return new Dictionary<long, float>(data);
            }
        }

        /// <summary>
        /// A full log replaces the history. Its records come oldest first; the newest was stored
        /// the measurement-time characteristic's seconds before the log was requested.
        /// </summary>
        public void ProcessData(ILogDataProvider dataProvider)
        {
            var values = dataProvider.Data;
            var interval = (dataProvider as LogDataProvider)?.MeasurementInterval ?? RefreshInterval.Null;
            var intervalSeconds = interval == RefreshInterval.Null ? IntervalSeconds : interval.Seconds();
            var requested = dataProvider.PreprocessTime == default ? DateTime.UtcNow : dataProvider.PreprocessTime;
            var sinceLast = dataProvider.PreprocessResults.FirstOrDefault(r => r.Characteristic.Uuid == Bluetooth.DRARORO_MEASUREMENT_TIME);
            var newest = Converters.DateTimeToUnix(requested) - (sinceLast?.Data.Length >= 2 ? BitConverter.ToUInt16(sinceLast.Data, 0) : 0);

            lock (LineChart.DataLock)
            {
                data.Clear();
                firstStored = 0;
                for (int i = 0; i < values.Count; i++)
                {
                    data[newest - (long)(values.Count - 1 - i) * intervalSeconds] = values[i];
                }
                Refresh();
            }
            OnPropertyChanged(nameof(GraphDataId));
        }

        /// <summary>
        /// A partial log adds its records to the history.
        /// </summary>
        public void AddData(PartialDataLog log)
        {
            lock (LineChart.DataLock)
            {
                foreach (var record in log.Measurements)
                {
                    data[record.Key] = record.Value;
                }
                if (log.FirstStored > 0)
                    firstStored = log.FirstStored;
                Refresh();
            }
            OnPropertyChanged(nameof(GraphDataId));
        }

        /// <summary>
        /// Called under LineChart.DataLock.
        /// </summary>
        private void Refresh()
        {
            GraphDataId++;
            var chart = LineChart;
            chart.Data = data.OrderBy(kv => kv.Key).Select(kv => new KeyValuePair<double, double>(kv.Key, kv.Value)).ToList();
            chart.YMinMaxCalculated = false;
            chart.MeasurementType = measurementType;
            chart.MeasurementInterval = device.MeasurementInterval;
            chart.DayBounds = new Dictionary<DateTime, LineChart.MinMax>();
            if (chart.Data.Count == 0)
                return;

            chart.XfromOrigin = chart.Data.First().Key;
            chart.XtoOrigin = chart.Data.Last().Key;
            chart.LastMeasurementTime = Converters.UnixToDateTime(chart.XtoOrigin);

            for (var day = Converters.UnixToDateTime(chart.XfromOrigin).Date; day <= chart.LastMeasurementTime.Date; day = day.AddDays(1))
            {
                chart.DayBounds[day] = new LineChart.MinMax { Min = double.NaN, Max = double.NaN };
            }
            foreach (var point in chart.Data.Where(p => !double.IsNaN(p.Value)))
            {
                var time = Converters.UnixToDateTime(point.Key);
                var bounds = chart.DayBounds[time.Date];
                if (double.IsNaN(bounds.Min) || point.Value < bounds.Min)
                {
                    bounds.Min = point.Value;
                    bounds.Mintime = time.ToString("HH:mm");
                }
                if (double.IsNaN(bounds.Max) || point.Value > bounds.Max)
                {
                    bounds.Max = point.Value;
                    bounds.Maxtime = time.ToString("HH:mm");
                }
            }

            if (device.BigGraphZoomedRange.HasValue)
                chart.SetZoom(device.BigGraphZoomedRange.Value);
            else
                chart.DoubleTap();
        }
    }
}
