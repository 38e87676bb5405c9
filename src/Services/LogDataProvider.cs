/*
 * Turns measurement logs stored on a Bluetooth LE device into float series. FullDataLog drives a
 * request loop: a caller assigns the results of reading PreprocessUuids, subscribes to
 * WhenDataRequested, calls Start, then passes each reply to Read, which stores the records and
 * raises the next command or completion through the DataLogRead event that the observable
 * forwards. PartialDataLog instead parses one reply per Next call, keys records by derived
 * timestamps and tells the caller whether to ask again. The converter classes decode each
 * measurement type's fixed-size raw record, and MeasurementConverterFactory picks one.
 */
using ZalsaRio.Models;

using Microcharts;
using Newtonsoft.Json;
using Plugin.BluetoothLE;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace ZalsaRio.Services
{
    internal abstract class LogDataProvider : ILogDataProvider
    {
        /// <summary>
        /// Reply bytes before the first record: byte 0, the two-byte first record number at offset
        /// 1 and the record count at offset 3.
        /// </summary>
        protected static readonly int headerSize = 4;
        /// <summary>
        /// Second byte of every log command built here, selecting which measurement is requested.
        /// </summary>
        protected static readonly Dictionary<MeasurementType, byte> metricIndex = new Dictionary<MeasurementType, byte>{
            { MeasurementType.Temperature , 0x01 },
            { MeasurementType.Humidity , 0x02 },
            { MeasurementType.Pressure , 0x03 },
            { MeasurementType.Co2 , 0x04 }
        };

        /// <summary>
        /// First byte of the log commands built by Read and Start; the subclass constructor sets
        /// it.
        /// </summary>
        protected byte nextCommand;
        /// <summary>
        /// Characteristics to read before the log itself, starting with Gatt.LMT; FullDataLog
        /// appends more.
        /// </summary>
        protected List<Gatt> preprocessUuids = new List<Gatt> { Gatt.LMT };
        protected List<CharacteristicGattResult> preprocessResults = new List<CharacteristicGattResult>();

        public event EventHandler<DataLogReadEventArgs> DataLogRead;

        /// <summary>
        /// RefreshInterval.Null means not yet known; CheckMeasurementInterval can fill it from the
        /// preprocess results.
        /// </summary>
        public RefreshInterval MeasurementInterval;

        public abstract int MaxCount { get; }
        public abstract int Count { get; }
        public abstract List<float> Data { get; }

        public Guid Service { get; }
        public Guid Characteristic { get; }
        public IMeasurementConverter Converter { get; protected set; }
        public Action<float> OnProgressChanged { get; protected set; }
        public MeasurementType MeasurementType => Converter.MeasurementType;

        public List<Gatt> PreprocessUuids => preprocessUuids;

        public List<CharacteristicGattResult> PreprocessResults => preprocessResults;

        public DateTime PreprocessTime { get; protected set; }

        public abstract IObservable<DataRequest> WhenDataRequested();

        public abstract void Start();

        public abstract void Read(CharacteristicGattResult gattResult);

        protected void OnNeedDataLog(DataLogReadEventArgs e)
        {
            DataLogRead?.Invoke(this, e);
        }

        public abstract void Complete();

        protected void CheckMeasurementInterval()
        {
            // Only an unknown interval is replaced, so one given to the constructor wins over the
            // device value; the reply's first two bytes are read as UInt16 and mapped to a
            // RefreshInterval.
            if (MeasurementInterval == RefreshInterval.Null)
            {
                
                var interval = PreprocessResults.FirstOrDefault(gattRes => gattRes.Characteristic.Uuid == Bluetooth.DRARORO_DATA_LOG_INTERVAL);
                if (interval != null)
                {
                    MeasurementInterval = RefreshIntervalExtended.MeasurementIntervalToRefreshInterval(BitConverter.ToUInt16(interval.Data, 0));
                }
            }
        }

        public void AssignPreprocessGatts(List<CharacteristicGattResult> gattResults)
        {
            // Appends rather than replaces, so after two calls both sets are kept and the
            // FirstOrDefault lookups find the earlier match.
            PreprocessResults.AddRange(gattResults);
            PreprocessTime = DateTime.UtcNow;
        }
    }

    internal class FullDataLog : LogDataProvider
    {
        private int totalRecords = 0;
        /// <summary>
        /// Record number to value; created fresh on each subscription to WhenDataRequested, so it
        /// is null until the first subscription.
        /// </summary>
        protected Dictionary<int, float> Measurements;
        


        public FullDataLog(IMeasurementConverter converter, RefreshInterval measurementInterval, Action<float> onProgressChanged = null)
        {
            Converter = converter;
            MeasurementInterval = measurementInterval;
            OnProgressChanged = onProgressChanged;
            nextCommand = 0x82;

            preprocessUuids.Add(new Gatt(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_DATA_LOG_RECORD_COUNT));
            // The interval is requested from the device only when the caller did not supply one.
            if (MeasurementInterval == RefreshInterval.Null)
            {
                preprocessUuids.Add(new Gatt(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_DATA_LOG_INTERVAL));
            }


        }

        /// <summary>
        /// Maximum number of stored records for the measurement interval.
        /// Returns 5040 for a null or 1 second interval, otherwise one week of records at the interval.
        /// </summary>
        public override int MaxCount
        {
            get
            {
                switch (MeasurementInterval)
                {
                    case RefreshInterval.Null:
                        return 5040;
                    case RefreshInterval.One:
                        return 5040;
                    default:
                        // Integer division: an interval value of 5 gives (60/5)*24*7 = 2016, and
                        // any value above 60 gives 0.
                        return (60/(int)MeasurementInterval) * 24 * 7;

                }
            }
        }

        /// <summary>
        /// Counts distinct record numbers received, capped at MaxCount.
        /// </summary>
        public override int Count => Math.Min(Measurements.Count, MaxCount);

        /// <summary>
        /// Values in record-number order, so records that filled a gap later take their place.
        /// </summary>
        public override List<float> Data => Measurements.OrderBy(m => m.Key).Select(m => m.Value).TakeLast(MaxCount).ToList();


        public override void Read(CharacteristicGattResult gattResult)
        {
            if (gattResult == null) return;

            // With recordNo 10, 3 records and a two-byte converter, bytes 4–5, 6–7 and 8–9 become
            // keys 10, 11 and 12.
            ushort recordNo = BitConverter.ToUInt16(gattResult.Data, 1);
            byte records = gattResult.Data[3];
            if (records > 0)
            {
                // Record i starts at headerSize + i * Size and gets key recordNo + i. A gap request
                // ends at the next stored record, which the reply sends again.
                foreach (var record in Enumerable.Range(0, records).ToDictionary(i => i, i => gattResult.Data.Skip(headerSize + i * Converter.Size).Take(Converter.Size).ToArray())
                    .ToDictionary(r => recordNo + r.Key, r => Converter.ToFloat(r.Value)))
                {
                    // The indexer overwrites, so a record that a gap reply resends replaces its
                    // stored value instead of throwing.
                    Measurements[record.Key] = record.Value;
                }
                
            }

            // The total comes from the record-count preprocess result on the first reply; if that
            // result is absent it stays 0 until an empty reply sets it below.
            if (totalRecords == 0)
            {
                var resultCount = PreprocessResults.FirstOrDefault(gattRes => gattRes.Characteristic.Uuid == Bluetooth.DRARORO_DATA_LOG_RECORD_COUNT);
                if (resultCount!=null)
                {
                    totalRecords = BitConverter.ToUInt16(resultCount.Data, 0);
                }
            }

            // A pass ends when a reply carries no records or the stored count reaches the total;
            // otherwise no new command is raised here.
            if (records == 0 || Count == totalRecords)
            {
                if (Count == totalRecords)
                {
                    OnNeedDataLog(DataLogReadEventArgs.ReadComplete);
                }
                else
                {
                    if (totalRecords == 0)
                    {
                        // With no known total, the empty reply's record number minus one is taken
                        // as the number of records.
                        totalRecords = recordNo - 1;
                    }

                    // Finds the first missing number i in 1..total and walks e forward to the next
                    // stored record or to total; with total 10 and records 1–4 and 8–10 stored,
                    // the gap is (5, 8).
                    var missingRecord = Enumerable.Range(1, totalRecords)
                        .Where(i => !Measurements.ContainsKey(i))
                        .Select(i =>
                        {
                            var e = i;
                            while (e < totalRecords && !Measurements.ContainsKey(e))
                            {
                                e++;
                            }
                            return (i, e);
                        })
                        .FirstOrDefault();
                    // FirstOrDefault yields (0, 0) when nothing is missing, and 0 is never a
                    // record number in this range.
                    if (missingRecord.i == 0)
                    {
                        OnNeedDataLog(DataLogReadEventArgs.ReadComplete);
                    }
                    else
                    {
                        // Only the low two bytes of each number go into the command, after two
                        // zero bytes.
                        var start = BitConverter.GetBytes((uint)missingRecord.i);
                        var end = BitConverter.GetBytes((uint)missingRecord.e);

                        OnNeedDataLog(new DataLogReadEventArgs(new byte[] { nextCommand, metricIndex[Converter.MeasurementType], 0x00, 0x00,
                    start[0], start[1], end[0], end[1] }));
                    }

                }

            }

            if (totalRecords > 0)
            {
                // Fraction of records held; Measurements.Count is not capped here the way Count
                // is.
                float progress = ((float)Measurements.Count) / totalRecords;
                OnProgressChanged?.Invoke(progress);

            }
        }

        public override void Start()
        {
            // Before the total is known, the first request asks for records 1 through MaxCount;
            // only the low two bytes of the total are sent.
            var total = totalRecords > 0 ? totalRecords : MaxCount;
            var recordsTotal = BitConverter.GetBytes(total);

            OnProgressChanged?.Invoke(0f);
            OnNeedDataLog(new DataLogReadEventArgs(new byte[] { nextCommand, metricIndex[Converter.MeasurementType], 0x00, 0x00,
                    0x01, 0x00, recordsTotal[0], recordsTotal[1] }));
        }

        public override IObservable<DataRequest> WhenDataRequested()
        {
            // Runs when WhenDataRequested is called, not per subscription, so preprocess results
            // must be assigned before then for the interval to be read.
            CheckMeasurementInterval();

            return Observable.Create<DataRequest>(observer =>
            {
                
                // Each subscription discards the records gathered by earlier ones.
                Measurements = new Dictionary<int, float>();

                // subscribe to event itself
                EventHandler<DataLogReadEventArgs> handler = (object sender, DataLogReadEventArgs args) =>
                {
                    if (args.IsComplete)
                    {
                        observer.OnCompleted();
                        return;
                    }

                    observer.OnNext(new DataRequest(args.Command));
                };

                DataLogRead += handler;

                // Disposing the subscription detaches the handler, so later Read calls raise
                // events that reach no observer.
                return () =>
                {
                    DataLogRead -= handler;
                };
            });
        }

        public override void Complete()
        {
            // Reports full progress regardless of how many records arrived.
            OnProgressChanged?.Invoke(1f);
        }
    }

    

    class DataLogReadEventArgs : EventArgs
    {
        public static readonly DataLogReadEventArgs ReadComplete = new DataLogReadEventArgs(new byte[0]);
        public DataLogReadEventArgs(byte[] command)
        {
            Command = command;
        }
        public byte[] Command { get; }

        /// <summary>
        /// Any zero-length command counts as completion, not only the shared ReadComplete instance.
        /// </summary>
        public bool IsComplete => Command.Length == 0;
    }
    
    public class PartialDataLog
    {
        /// <summary>
        /// Reply header: code at 0, then UInt16 fields at offsets 1, 3, 5 and 7 and the record
        /// count at 9.
        /// </summary>
        protected static readonly int headerSize = 10;
        protected static readonly Dictionary<MeasurementType, byte> metricIndex = new Dictionary<MeasurementType, byte>{
            { MeasurementType.Temperature , 0x01 },
            { MeasurementType.Humidity , 0x02 },
            { MeasurementType.Pressure , 0x03 },
            { MeasurementType.Co2 , 0x04 }
        };

        /// <summary>
        /// Incremented for each null, not-found or mismatched reply; nothing here resets it.
        /// </summary>
        public int ErrorCount { get; private set; }
        public ushort StartNo { get; private set; }
        public Dictionary<long, float> Measurements;
        public IMeasurementConverter Converter { get; protected set; }
        public long FirstStored { get; protected set; }

        public MeasurementType MeasurementType => Converter.MeasurementType;

        public  byte[] Command
        {
            get
            {
                var startBytes = BitConverter.GetBytes(StartNo);

                // Four bytes: command byte, measurement index, and StartNo in BitConverter byte
                // order; StartNo does not change after construction.
                return new byte[] { 0x61, metricIndex[MeasurementType], startBytes[0], startBytes[1] };
            }
        }

        public PartialDataLog(IMeasurementConverter converter, ushort startNo)
        {
            Converter = converter;
            StartNo = startNo;
            Measurements = new Dictionary<long, float>();
        }

        /// <summary>
        /// Returns true when the caller should request again and false to stop; the wait reply
        /// returns true without touching Measurements.
        /// </summary>
        public async Task<bool> Next(CharacteristicGattResult gattResult)
        {
            // failure
            if (gattResult == null)
            {
                ErrorCount++;
                return false;
            }

            var replyCode = gattResult.Data[0];
            // couldn't find
            if (replyCode == 0x00)
            {
                ErrorCount++;
                return false;
            }

            // wait and try again
            if (replyCode == 0x81)
            {
                // Two-second pause before the caller retries.
                await Task.Delay(2000);
                return true;
            }

            // ok. Read.
            if (replyCode != metricIndex[MeasurementType])
            {
                ErrorCount++;
                return false;
            }

            // Interval, total record count, seconds since the newest record and the offset of this
            // reply's first record; lastTime is now minus that age, converted by
            // Converters.DateTimeToUnix.
            var interval = BitConverter.ToUInt16(gattResult.Data, 1);
            var totalRecords = BitConverter.ToUInt16(gattResult.Data, 3);
            var lastTime = Converters.DateTimeToUnix(DateTime.UtcNow.AddSeconds(-BitConverter.ToUInt16(gattResult.Data, 5)));
            var offSet = BitConverter.ToUInt16(gattResult.Data, 7);

            var records = gattResult.Data[9];

            // Example: lastTime T, interval 60 and 100 records put the first stored record at T −
            // 5940.
            FirstStored = lastTime - interval * (totalRecords - 1);

            if (records > 0)
            {
                {
                    // Record k gets key lastTime − interval × (total − offset − k); with interval
                    // 60, total 100 and offset 90, record 0 maps to lastTime − 600 and record 9 to
                    // lastTime − 60.
                    foreach (var record in Enumerable.Range(0, records)
                        .ToDictionary(i => i, i => gattResult.Data.Skip(headerSize + i * Converter.Size)
                        .Take(Converter.Size)
                        .ToArray())
                        .ToDictionary(
                            r => (lastTime - (interval * (totalRecords - offSet - r.Key))),
                            r => Converter.ToFloat(r.Value)
                        ))
                    {
                        // Add rather than the indexer, so a reply repeating an already stored
                        // timestamp throws ArgumentException.
                        Measurements.Add(record.Key, record.Value);
                    }
                }
            }

            // the device sometimes returns empty endings when it should end.
            return records != 0 && offSet + records <= totalRecords;
        }
    
    }

    public class TemperatureConverter : IMeasurementConverter
    {
        public MeasurementType MeasurementType => MeasurementType.Temperature;
        public int Size => 2;

        public static float FromTwentieth(int value)
        {
            // Divides by 20, steps one float away from zero via NextAfter, then rounds to two
            // decimals; raw 437 gives 21.85 and raw −100 gives −5.
            return (float)Math.Round(MeasurementConverterFactory.NextAfter(value / 20.0f, value), 2);
        }

        public float ToFloat(byte[] value)
        {
            if (value.Length != 2) throw new ArgumentException("Temperature size is 2");

            // Signed 16-bit value in BitConverter byte order, so negative raw values are kept.
            var valInt = BitConverter.ToInt16(new byte[] { value[0], value[1] }, 0);
            // The raw value 0x4000 yields NaN; any other value is converted.
            return valInt == 0x4000 ? float.NaN : FromTwentieth(valInt);
        }
    }

    public class HumidityConverter : IMeasurementConverter
    {
        public MeasurementType MeasurementType => MeasurementType.Humidity;
        public int Size => 1;

        public float ToFloat(byte[] value)
        {
            if (value.Length != 1) throw new ArgumentException("Humidity size is 2");

            var valInt = value[0];
            // Values with the top bit set (128–255) give NaN; others, 0–127, are returned
            // unchanged.
            return (valInt & 0x80) > 0 ? float.NaN : valInt;
        }
    }

    public class Co2Converter : IMeasurementConverter
    {
        public MeasurementType MeasurementType => MeasurementType.Co2;
        public int Size => 2;

        public float ToFloat(byte[] value)
        {
            if (value.Length != 2) throw new ArgumentException("Co2 size is 2");

            var valInt = BitConverter.ToUInt16(new byte[] { value[0], value[1] }, 0);
            // A set top bit gives NaN, so readings span 0–32767.
            return (valInt & 0x8000) > 0 ? float.NaN : valInt;
        }
    }

    public class PressureConverter : IMeasurementConverter
    {
        public MeasurementType MeasurementType => MeasurementType.Pressure;
        public int Size => 2;

        public float ToFloat(byte[] value)
        {
            if (value.Length != 2) throw new ArgumentException("Pressure size is 2");

            var valInt = BitConverter.ToUInt16(new byte[] { value[0], value[1] }, 0);
            // Scaled by 10 after the top-bit check; raw 10132 gives 101320.
            return ((valInt & 0x8000) > 0) ? float.NaN : valInt * 10;
        }
    }

    

    public static class MeasurementConverterFactory
    {
        public static IMeasurementConverter Get(MeasurementType measurement)
        {
            switch (measurement)
            {
                case MeasurementType.Temperature:
                    return new TemperatureConverter();
                case MeasurementType.Humidity:
                    return new HumidityConverter();
                case MeasurementType.Pressure:
                    return new PressureConverter();
                case MeasurementType.Co2:
                    return new Co2Converter();
                default:
                    // Any other measurement type gives null.
                    return null;
            }
        }


        #region Float Next After

        // Based on https://stackoverflow.com/questions/6067418/

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            /// <summary>
            /// i and f share the same four bytes, so writing f and reading i exposes the float's
            /// bit pattern.
            /// </summary>
            [FieldOffset(0)]
            public int i;
            [FieldOffset(0)]
            public float f;
        }

        /// <summary>
        /// Gets the next float value after given value in a specific direction.
        /// Used to work around floating point inaccuracies in temperature values.
        /// </summary>
        public static float NextAfter(float x, float y)
        {
            if (float.IsNaN(x) || float.IsNaN(y))
            {
                // Addition propagates NaN, so a NaN in either argument returns NaN.
                return x + y; // inf NaN
            }

            if (x == y)
            {
                return y;
            }

            FloatIntUnion a = new FloatIntUnion { i = 0, f = x};


            if (x == 0.0f) {
                // Bit pattern 1 is the smallest positive subnormal; its sign follows the direction
                // of y.
                a.i = 1;
                return y > 0.0f ? a.f : -a.f;
            }

            // For finite floats of one sign the int bit pattern grows with magnitude, so adding 1
            // moves away from zero and subtracting moves toward it; this choice moves x one step
            // toward y in every case.
            if ((x > 0.0f) == (y > x)) {
                a.i += 1;
            }
            else {
                a.i -= 1;
            }

            return a.f;
        }

        #endregion
    }
}
