// Stand-in for the Plugin.BluetoothLE library: the phone's Bluetooth adapter, simulated from a
// JSON file of sensors named by the BLE_SENSORS environment variable (or handed over with
// CrossBleAdapter.Load). File format: { "adapter": "<AdapterStatus>", "location": true|false,
// "sensors": [ { "name", "uuid", "rssi", "manufacturerData": "<hex>", "serviceUuids": [...],
// "read": { "<characteristic uuid>": ["<hex>", ...] }, "notify": { ... } } ] }.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Plugin.BluetoothLE
{
    public static class CrossBleAdapter
    {
        static readonly SimulatedAdapter adapter = new SimulatedAdapter();

        static CrossBleAdapter()
        {
            var file = Environment.GetEnvironmentVariable("BLE_SENSORS");
            if (!string.IsNullOrEmpty(file))
            {
                try
                {
                    adapter.Load(file);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"ble: cannot load BLE_SENSORS file {file}: {ex.Message}");
                }
            }
        }

        public static IAdapter Current => adapter;

        public static AndroidBleConfiguration AndroidConfiguration { get; } = new AndroidBleConfiguration();

        /// <summary>
        /// Replaces the simulated sensors with those of a sensors file, given by its path or as
        /// its JSON text. The record of writes starts empty again.
        /// </summary>
        public static void Load(string pathOrJsonText) => adapter.Load(pathOrJsonText);

        /// <summary>Every write the simulated sensors received since the last Load, in order.</summary>
        public static IReadOnlyList<BleWrite> Writes => adapter.GetWrites();

        internal static bool LocationEnabled => adapter.LocationEnabled;
    }

    internal class SimulatedAdapter : IAdapter
    {
        static readonly TimeSpan ScanPeriod = TimeSpan.FromSeconds(1);

        readonly BehaviorSubject<AdapterStatus> status = new BehaviorSubject<AdapterStatus>(AdapterStatus.PoweredOn);
        readonly Subject<Unit> stopScans = new Subject<Unit>();
        readonly List<BleWrite> writes = new List<BleWrite>();
        volatile SimulatedDevice[] devices = new SimulatedDevice[0];
        int runningScans;

        public bool LocationEnabled { get; private set; } = true;

        public AdapterStatus Status => status.Value;

        public bool IsScanning => Volatile.Read(ref runningScans) > 0;

        public void Load(string pathOrJsonText)
        {
            var text = pathOrJsonText.TrimStart().StartsWith("{") ? pathOrJsonText : File.ReadAllText(pathOrJsonText);
            var root = JObject.Parse(text);
            var sensors = (root["sensors"] as JArray ?? new JArray())
                .Select(s => SimulatedDevice.FromJson((JObject)s, this))
                .ToArray();

            lock (writes)
            {
                writes.Clear();
            }
            devices = sensors;
            LocationEnabled = (bool?)root["location"] ?? true;
            var adapterStatus = (string)root["adapter"];
            status.OnNext(adapterStatus == null
                ? AdapterStatus.PoweredOn
                : (AdapterStatus)Enum.Parse(typeof(AdapterStatus), adapterStatus, true));
        }

        public IReadOnlyList<BleWrite> GetWrites()
        {
            lock (writes)
            {
                return writes.ToList();
            }
        }

        internal void Record(BleWrite write)
        {
            lock (writes)
            {
                writes.Add(write);
            }
        }

        /// <summary>
        /// Reports every simulated sensor right away and then once a second, while the adapter is
        /// powered on, until the subscription is disposed or StopScan is called.
        /// </summary>
        public IObservable<IScanResult> Scan()
        {
            return Observable.Create<IScanResult>(observer =>
            {
                Interlocked.Increment(ref runningScans);
                var ticks = Observable.Timer(TimeSpan.Zero, ScanPeriod)
                    .TakeUntil(stopScans)
                    .SelectMany(_ => Status == AdapterStatus.PoweredOn
                        ? devices.Select(d => d.Advertise())
                        : Enumerable.Empty<IScanResult>())
                    .Subscribe(observer);
                return () =>
                {
                    ticks.Dispose();
                    Interlocked.Decrement(ref runningScans);
                };
            });
        }

        public void StopScan() => stopScans.OnNext(Unit.Default);

        public IObservable<AdapterStatus> WhenStatusChanged() => status.DistinctUntilChanged();

        public void OpenSettings() => Console.WriteLine("ble: open Bluetooth settings");
    }

    public static class AdapterExtensions
    {
        public static bool CanOpenSettings(this IAdapter adapter) => true;

        /// <summary>A scan that reports every advertisement, repeats included.</summary>
        public static IObservable<IScanResult> ScanExtra(this IAdapter adapter) => adapter.Scan();
    }
}
