/*
 * Chart tests: through the example host, simulated sensors serve five records a minute apart for
 * each measurement. The graph page's values, zoom, switching of measurement and sensor, and the
 * CSV share are then checked against those records. Direct tests feed hex replies to
 * PartialDataLog and FullDataLog, and hand-built logs to a device's charts and CSV export. A flag
 * per sensor picks a newer sensor, whose log is read, or an older one, whose log arrives through
 * notifications.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ExampleHost;
using Plugin.BluetoothLE;
using Xunit;
using ZalsaRio.Models;
using ZalsaRio.Services;
using ZalsaRio.ViewModels;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    public class HistoryChartTests
    {
        // Five records a minute apart, per measurement (raw units), served in MeasurementType order.
        static readonly int[][] Served = { new[] { 700, 650, 900, 800, 750 }, new[] { 430, 420, 440, 436, 432 },
            new[] { 45, 41, 48, 44, 46 }, new[] { 10130, 10128, 10135, 10131, 10132 } };
        /// <summary>
        /// Leading byte of each measurement's read reply, in the same order as Served.
        /// </summary>
        static readonly byte[] Metric = { 4, 1, 2, 3 };

        /// <summary>
        /// Humidity (index 2) is written as one byte per record and the others as two bytes, low
        /// byte first, so CO2's 700 becomes bc02 and humidity's 45 becomes 2d.
        /// </summary>
        static string Values(int m) => string.Concat(Served[m].Select(v => m == 2 ? $"{v:x2}" : $"{v & 0xff:x2}{v >> 8:x2}"));

        /// <summary>
        /// The uuid ends in the name's hash code, which .NET randomises per process, so it holds
        /// only within one run. The read map carries four log replies built from Served, and the
        /// notify map carries four notifications with the same values.
        /// </summary>
        static string Sensor(string name, string fw, bool partial) =>
            $@"{{""name"":""{name}"",""uuid"":""00000000-0000-0000-0000-{name.GetHashCode():x12}"",""manufacturerData"":""020700{fw}05"",
              ""read"":{{""f0cd1401-95da-4f4b-9ac8-aa55d312af0c"":[""00630100e8037805""],""f0cd2002-95da-4f4b-9ac8-aa55d312af0c"":[""3c00""],
                ""f0cd1503-95da-4f4b-9ac8-aa55d312af0c"":[""2c03ae0194272d57013c000a00""],""f0cd2004-95da-4f4b-9ac8-aa55d312af0c"":[""0a00""],
                ""f0cd1502-95da-4f4b-9ac8-aa55d312af0c"":[""8085746700000000""],""f0cd2001-95da-4f4b-9ac8-aa55d312af0c"":[""0500""],
                ""00002a25-0000-1000-8000-00805f9b34fb"":[""534e""],""00002a27-0000-1000-8000-00805f9b34fb"":[""35""],
                ""00002a26-0000-1000-8000-00805f9b34fb"":[""{(partial ? "302e342e31" : "302e332e30")}""],
                ""f0cd2005-95da-4f4b-9ac8-aa55d312af0c"":[{string.Join(",", Enumerable.Range(0, 4).Select(m => $"\"{Metric[m]:x2}3c0005000a00010005{Values(m)}\""))}]}},
              ""notify"":{{""f0cd2003-95da-4f4b-9ac8-aa55d312af0c"":[{string.Join(",", Enumerable.Range(0, 4).Select(m => $"\"82010005{Values(m)}\""))}]}}}}";

        static string Saved(string name, string fw) =>
            $@"""{name}"":{{""Name"":""{name}"",""FirmwareVersion"":""{fw}"",""HardwareVersion"":""5"",""Interval"":1}}";

        /// <summary>
        /// Partial sensors are saved and advertised as firmware 0.4.1, the others as 0.3.0. units
        /// is raw JSON placed after the Devices object and may be empty. The first sensor's model
        /// is looked up by name, and First throws if no device of that name was listed.
        /// </summary>
        static Models.Device Start(string units, params (string Name, bool Partial)[] sensors)
        {
            TestApp.Start($@"{{""sensors"":[{string.Join(",", sensors.Select(s => Sensor(s.Name, s.Partial ? "01040000" : "00030000", s.Partial)))}]}}",
                $@"{{""Devices"":{{{string.Join(",", sensors.Select(s => Saved(s.Name, s.Partial ? "0.4.1" : "0.3.0")))}}}{units}}}");
            return DeviceList.Current.First(d => d.Name == sensors[0].Name);
        }

        /// <summary>
        /// Waits up to 60 s for every device to hold graph data for every MeasurementType.
        /// </summary>
        static void WaitForLogs() =>
            Assert.True(TestApp.WaitFor(() => DeviceList.Current.All(d => Enum.GetValues<MeasurementType>().All(d.HasGraphData)), 60));

        /// <summary>
        /// Pulls out the PNG path that the host prints after "chart:" when it draws.
        /// </summary>
        static string Png(string output) => Regex.Match(output, @"chart: (\S+\.png)").Groups[1].Value;

        static GraphViewModel Graph() => (GraphViewModel)Assert.IsType<GraphPage>(Host.CurrentPage).BindingContext;

        [Fact]
        public void The_graph_draws_the_downloaded_log_keeps_its_zoom_and_switches_measurement_and_sensor()
        {
            var sensor = Start("", ("Sensor NEW1", true), ("Sensor OLD1", false));
            WaitForLogs();
            var opened = Host.Run("tap Sensor NEW1");
            Assert.True(File.Exists(Png(opened)));
            Assert.Equal(("650", "900"), (Graph().ChartMinVal, Graph().ChartMaxVal));
            var keys = sensor.CO2ChartFull.ChartData().Keys.OrderBy(k => k).ToList();
            // The served CO2 values 700, 650, 900, 800 and 750 give 650 and 900; the min time is
            // that of record 2, which holds 650.
            Assert.Equal(Converters.UnixToDateTime(keys[1]).ToString("HH:mm"), Graph().ChartMinTime);

            // Panning must draw a different image, and reopening must redraw the same bytes,
            // because the zoom is kept on the device model.
            var zoomed = Png(Host.Run("pan 40 0"));
            Assert.NotEqual(File.ReadAllBytes(Png(opened)), File.ReadAllBytes(zoomed));
            Host.Run("tap Close");
            Assert.Equal(File.ReadAllBytes(zoomed), File.ReadAllBytes(Png(Host.Run("tap Sensor NEW1"))));
            // Dragged far past the newest record, the window stops at its limit with its span.
            var window = sensor.BigGraphZoomedRange.Value;
            Host.Run("pan -400 0");
            Host.Run("pan -400 0");
            // A precision of 3 compares the spans to three decimal places, so only the span must
            // survive, not the position.
            Assert.Equal(window.Value - window.Key, sensor.BigGraphZoomedRange.Value.Value - sensor.BigGraphZoomedRange.Value.Key, 3);

            Host.Run("tap CO2");
            Host.Run("tap Humidity");
            Assert.Equal(MeasurementType.Humidity, sensor.LastOpenedChartType);
            Assert.Equal(("41", "48"), (Graph().ChartMinVal, Graph().ChartMaxVal));
            // A log from record 6, one minute past the newest key, holding 35; the open page must
            // pick it up within 5 s.
            var newer = new PartialDataLog(new HumidityConverter(), 6);
            newer.Measurements[sensor.HumidityChartFull.ChartData().Keys.Max() + 60] = 35;
            sensor.HumidityChartFull.AddData(newer);
            Assert.True(TestApp.WaitFor(() => Graph().ChartMinVal == "35", 5));

            // The older sensor's log came through notifications after full-log commands.
            Host.Run("tap Sensor NEW1");
            Host.Run("tap Sensor OLD1");
            Assert.Equal("Sensor OLD1", Graph().Device.Name);
            Assert.Equal(("41", "48"), (Graph().ChartMinVal, Graph().ChartMaxVal));
            Assert.Contains(CrossBleAdapter.Writes, w => w.Sensor == "Sensor OLD1" && Convert.ToHexString(w.Data) == "820200000100B013");

            // Switched while shown, the page follows the new chart's data only.
            var old = Graph().Device;
            var redraws = 0;
            // On the main thread the counter is hooked only after the switch to CO2, so the
            // switch's own redraw is not counted. Humidity data added afterwards must not redraw
            // the page; CO2 data must.
            Platform.Main.Invoke(() => { Graph().ChangeMeasurementCommand.Execute(MeasurementType.Co2); Graph().TriggerRedraw = () => redraws++; });
            old.HumidityChartFull.AddData(newer);
            Assert.Equal(0, redraws);
            var co2 = new PartialDataLog(new Co2Converter(), 6);
            co2.Measurements[old.CO2ChartFull.ChartData().Keys.Max() + 60] = 1000;
            old.CO2ChartFull.AddData(co2);
            Assert.True(redraws > 0);
        }

        [Fact]
        public void Share_writes_the_four_series_in_the_chosen_units()
        {
            // One second back, so that CSV files left in the shared cache folder by earlier runs
            // are passed over.
            var since = DateTime.Now.AddSeconds(-1);
            // Temperature 1 and Pressure 2 are expected to give Fahrenheit and inHg in the header.
            Start(@",""Temperature"":1,""Pressure"":2", ("Sensor CSV1", true));
            WaitForLogs();
            Host.Run("tap Sensor CSV1");
            Host.Run("tap Share");
            Assert.True(TestApp.WaitFor(() => new DirectoryInfo(Xamarin.Essentials.FileSystem.CacheDirectory).GetFiles("Sensor CSV1_*.csv").Any(f => f.LastWriteTime > since), 10));
            var rows = File.ReadAllLines(new DirectoryInfo(Xamarin.Essentials.FileSystem.CacheDirectory).GetFiles("Sensor CSV1_*.csv").OrderBy(f => f.LastWriteTime).Last().FullName);
            // The header is followed by one row per record. rows[2] is record 2, whose raw 650,
            // 420, 41 and 10128 come out as 650, 69.8 F, 41 % and 29.91 inHg.
            Assert.Equal("Time,CO2(ppm),Temperature(F),Humidity(%),Pressure(inHg)", rows[0]);
            Assert.Equal(6, rows.Length);
            Assert.EndsWith(",\"650\",\"69.8\",\"41\",\"29.91\"", rows[2]);
        }

        /// <summary>
        /// A null hex stands for a failed read and gives no result.
        /// </summary>
        static CharacteristicGattResult Result(string hex) => hex == null ? null : new CharacteristicGattResult(null, Convert.FromHexString(hex));

        /// <summary>
        /// Uses fresh Preferences instead of the app's own settings.
        /// </summary>
        static Models.Device NewDevice(string name) =>
            new Models.Device(new Database.Device { Name = name, Interval = RefreshInterval.One }, new Preferences());

        [Theory]
        [InlineData(null)]
        [InlineData("00")]
        [InlineData("013c000400640001000101")]
        public async Task A_partial_log_stops_with_an_error_on_a_failed_empty_or_foreign_reply(string hex)
        {
            // Each bad reply must end the log at once: Next returns false and counts one error.
            var log = new PartialDataLog(new Co2Converter(), 1);
            Assert.False(await log.Next(Result(hex)));
            Assert.Equal(1, log.ErrorCount);
        }

        [Fact]
        public async Task A_partial_log_places_records_by_number_and_reads_on_until_the_last()
        {
            // 60 s interval, 4 records stored, the newest 100 s ago; records 2-3, then record 4.
            var log = new PartialDataLog(new Co2Converter(), 2);
            Assert.Equal("61040200", Convert.ToHexString(log.Command));
            Assert.True(await log.Next(Result("043c0004006400020002f4010080")));
            Assert.False(await log.Next(Result("043c00040064000400012003")));
            // With four records at 60 s and the newest 100 s ago, record 1 lies at now − 100 − 3 ×
            // 60 = now − 280. The range allows two seconds for the clock, and records 2 to 4
            // follow at +60, +120 and +180.
            Assert.InRange(log.FirstStored, Converters.DateTimeToUnix(DateTime.UtcNow) - 282, Converters.DateTimeToUnix(DateTime.UtcNow) - 280);
            Assert.Equal(new[] { (log.FirstStored + 60, 500f), (log.FirstStored + 120, float.NaN), (log.FirstStored + 180, 800f) },
                log.Measurements.OrderBy(m => m.Key).Select(m => (m.Key, m.Value)));
        }

        [Fact]
        public void A_full_log_asks_for_the_first_gap_and_keeps_records_in_number_order()
        {
            var log = new FullDataLog(new HumidityConverter(), RefreshInterval.One);
            var requests = new System.Collections.Generic.List<string>();
            var complete = false;
            // Each data request is recorded as hex, and the completion of the stream is noted.
            using var subscription = log.WhenDataRequested().Subscribe(r => requests.Add(Convert.ToHexString(r.Value)), () => complete = true);
            log.Start();
            log.Read(Result("82010003282a2b"));
            log.Read(Result("820600032e2f30"));
            log.Read(Result("82090000"));
            log.Read(Result("820400032c2d2e"));
            // Two requests are expected: the first is the full-log command the chart test finds
            // written to the older sensor. The stream must complete, and the data must come out in
            // record-number order.
            Assert.Equal(new[] { "820200000100B013", "8202000004000600" }, requests);
            Assert.True(complete);
            Assert.Equal(new float[] { 40, 42, 43, 44, 45, 46, 47, 48 }, log.Data);
        }

        [Fact]
        public async Task The_chart_asks_for_the_record_after_its_newest_and_bounds_each_local_day()
        {
            var device = NewDevice("Chart test");
            var chart = device.CO2ChartFull;
            // A new chart asks for record 1; once the first log is added, record 5 is due.
            Assert.Equal(1, chart.MissingIndex());
            var log = new PartialDataLog(new Co2Converter(), 1);
            await log.Next(Result("043c0004006400010004f401f401f401f401"));
            chart.AddData(log);
            Assert.Equal(5, chart.MissingIndex());
            // A later reply reckons the first record a second later; the 5th is still the one due.
            var later = new PartialDataLog(new Co2Converter(), 5);
            await later.Next(Result("043c0004006300050000"));
            chart.AddData(later);
            Assert.Equal(5, chart.MissingIndex());
            var fresh = new PartialDataLog(new TemperatureConverter(), 1);
            await fresh.Next(Result("013c0001000a00010001ae01"));
            device.TemperatureChartFull.AddData(fresh);
            Assert.Equal(0, device.TemperatureChartFull.MissingIndex());

            // Local midnight in Unix seconds; the points lie up to two minutes either side, with a
            // NaN at midnight itself.
            var midnight = Converters.DateTimeToUnix(DateTime.Today);
            var days = new PartialDataLog(new Co2Converter(), 1);
            foreach (var (second, value) in new[] { (60, 500f), (-60, 900f), (0, float.NaN), (-120, 700f), (120, 600f) })
                days.Measurements[midnight + second] = value;
            device.PressureChartFull.AddData(days);
            var line = device.PressureChartFull.LineChart;
            // The NaN point stays on the line but falls in neither day's bounds: yesterday runs
            // from 700 at 23:58 to 900 at 23:59, today from 500 at 00:01 to 600 at 00:02.
            Assert.Equal(new double[] { -120, -60, 0, 60, 120 }, line.Data.Select(p => p.Key - midnight));
            var (yesterday, today) = (line.DayBounds[DateTime.Today.AddDays(-1)], line.DayBounds[DateTime.Today]);
            Assert.Equal((700.0, "23:58", 900.0, "23:59"), (yesterday.Min, yesterday.Mintime, yesterday.Max, yesterday.Maxtime));
            Assert.Equal((500.0, "00:01", 600.0, "00:02"), (today.Min, today.Mintime, today.Max, today.Maxtime));
        }

        [Fact]
        public async Task Csv_rows_mark_a_time_without_values_as_calibration_and_a_missing_value_as_out_of_range()
        {
            var device = NewDevice("Csv test");
            var start = Converters.DateTimeToUnix(DateTime.Now) - 600;
            // Record 1 is NaN in all four series, record 2 only in temperature, and record 3 is
            // complete.
            float[][] series = { new[] { float.NaN, 800, 810 }, new[] { float.NaN, float.NaN, 21.5f },
                new[] { float.NaN, 40, 41 }, new[] { float.NaN, 101300, 101310 } };
            foreach (var type in Enum.GetValues<MeasurementType>())
            {
                var log = new PartialDataLog(MeasurementConverterFactory.Get(type), 1);
                for (var i = 0; i < 3; i++)
                    log.Measurements[start + 60 * i] = series[(int)type][i];
                device.GetChart(type).AddData(log);
            }
            await device.ShareData();
            var rows = File.ReadAllLines(new DirectoryInfo(Xamarin.Essentials.FileSystem.CacheDirectory).GetFiles("Csv test_*.csv").OrderBy(f => f.LastWriteTime).Last().FullName);
            // A row with no values at all gets calibration and then empty fields. A single missing
            // value gets outOfRange in its column. With fresh preferences, pressure 101300 is
            // written as 1013.0.
            Assert.Equal(4, rows.Length);
            Assert.EndsWith("," + I18NPortable.I18N.Current["calibration"] + ",,,", rows[1]);
            Assert.EndsWith($",\"800\",{I18NPortable.I18N.Current["outOfRange"]},\"40\",\"1013.0\"", rows[2]);
            Assert.EndsWith(",\"810\",\"21.5\",\"41\",\"1013.1\"", rows[3]);
        }
    }
}
