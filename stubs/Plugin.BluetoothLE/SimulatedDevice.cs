// Stand-in for the Plugin.BluetoothLE library: one simulated sensor as a BLE peripheral. Reads
// answer from the sensor's read queue of each characteristic (the last value repeats), writes are
// recorded and printed, and each write releases the sensor's next queued notification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Plugin.BluetoothLE
{
    internal class SimulatedDevice : IDevice
    {
        static readonly TimeSpan ConnectDelay = TimeSpan.FromMilliseconds(50);
        static readonly TimeSpan NotificationDelay = TimeSpan.FromMilliseconds(30);
        static readonly Guid DfuService = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
        static readonly Guid[] MandatoryServices =
        {
            new Guid("00001800-0000-1000-8000-00805F9B34FB"), // Generic Access
            new Guid("00001801-0000-1000-8000-00805F9B34FB"), // Generic Attribute
        };

        readonly SimulatedAdapter adapter;
        readonly byte[] manufacturerData;
        readonly Guid[] serviceUuids;
        readonly Dictionary<Guid, List<byte[]>> reads = new Dictionary<Guid, List<byte[]>>();
        readonly Dictionary<Guid, int> readCounts = new Dictionary<Guid, int>();
        readonly List<(Guid Characteristic, Queue<byte[]> Values)> notifications = new List<(Guid, Queue<byte[]>)>();
        readonly Queue<CharacteristicGattResult> released = new Queue<CharacteristicGattResult>();
        readonly Dictionary<Guid, SimulatedCharacteristic> characteristics = new Dictionary<Guid, SimulatedCharacteristic>();
        readonly BehaviorSubject<ConnectionStatus> status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);
        readonly object sync = new object();
        bool inBootloader;

        SimulatedDevice(SimulatedAdapter adapter, string name, Guid uuid, int rssi, byte[] manufacturerData, Guid[] serviceUuids)
        {
            this.adapter = adapter;
            Name = name;
            Uuid = uuid;
            Rssi = rssi;
            this.manufacturerData = manufacturerData;
            this.serviceUuids = serviceUuids.Where(g => g != DfuService).ToArray();
            // With at least three bytes of manufacturer data, bit 0x10 of byte 2 sets bootloader
            // mode; without them, the advertised DFU service decides.
            inBootloader = manufacturerData != null && manufacturerData.Length >= 3
                ? (manufacturerData[2] & 0x10) != 0
                : serviceUuids.Contains(DfuService);
        }

        public static SimulatedDevice FromJson(JObject json, SimulatedAdapter adapter)
        {
            var hex = (string)json["manufacturerData"];
            var device = new SimulatedDevice(adapter,
                (string)json["name"],
                Guid.Parse((string)json["uuid"]),
                (int?)json["rssi"] ?? -60,
                string.IsNullOrEmpty(hex) ? null : Convert.FromHexString(hex),
                (json["serviceUuids"] ?? new JArray()).Select(t => Guid.Parse((string)t)).ToArray());

            foreach (var property in (json["read"] as JObject ?? new JObject()).Properties())
            {
                device.reads[Guid.Parse(property.Name)] = property.Value.Select(v => Convert.FromHexString((string)v)).ToList();
            }
            foreach (var property in (json["notify"] as JObject ?? new JObject()).Properties())
            {
                device.notifications.Add((Guid.Parse(property.Name),
                    new Queue<byte[]>(property.Value.Select(v => Convert.FromHexString((string)v)))));
            }
            return device;
        }

        public string Name { get; }
        public Guid Uuid { get; }
        public int Rssi { get; }
        public PairingStatus PairingStatus { get; private set; } = PairingStatus.NotPaired;
        public ConnectionStatus Status => status.Value;

        /// <summary>
        /// In bootloader (DFU) mode the sensor advertises bit 4 of manufacturer data byte 2 set
        /// and the DFU service.
        /// </summary>
        public bool InBootloader
        {
            get { lock (sync) return inBootloader; }
            set { lock (sync) inBootloader = value; }
        }

        public IScanResult Advertise()
        {
            var data = (byte[])manufacturerData?.Clone();
            var services = serviceUuids;
            if (InBootloader)
            {
                services = services.Append(DfuService).ToArray();
            }
            if (data != null && data.Length >= 3)
            {
                data[2] = (byte)(InBootloader ? data[2] | 0x10 : data[2] & ~0x10);
            }
            return new ScanResult(this, Rssi, new AdvertisementData(data, services));
        }

        /// <summary>
        /// Connects after a fixed 50 ms instead of over the radio, and fails at once unless the
        /// simulated adapter is powered on.
        /// </summary>
        public IObservable<IDevice> Connect()
        {
            return Observable.Defer(() =>
            {
                if (adapter.Status != AdapterStatus.PoweredOn)
                    return Observable.Throw<IDevice>(new BleException($"{Name}: the Bluetooth adapter is {adapter.Status}"));
                if (Status == ConnectionStatus.Connected)
                    return Observable.Return<IDevice>(this);
                status.OnNext(ConnectionStatus.Connecting);
                return Observable.Timer(ConnectDelay).Select(_ =>
                {
                    status.OnNext(ConnectionStatus.Connected);
                    return (IDevice)this;
                });
            });
        }

        public void CancelConnection()
        {
            if (Status != ConnectionStatus.Disconnected)
            {
                status.OnNext(ConnectionStatus.Disconnecting);
                status.OnNext(ConnectionStatus.Disconnected);
            }
        }

        public IObservable<ConnectionStatus> WhenStatusChanged() => status.AsObservable();

        /// <summary>
        /// Lists Generic Access, Generic Attribute and the currently advertised services rather
        /// than running GATT discovery on the sensor.
        /// </summary>
        public IObservable<IGattService> DiscoverServices()
        {
            return WhenConnected(() => MandatoryServices.Concat(Advertise().AdvertisementData.ServiceUuids)
                .Distinct()
                .Select(uuid => (IGattService)new GattService(uuid, this))
                .ToObservable());
        }

        /// <summary>
        /// Marks the device paired and reports success on subscription; the library asks the
        /// platform to bond with the device.
        /// </summary>
        public IObservable<bool> PairingRequest()
        {
            return Observable.Defer(() =>
            {
                PairingStatus = PairingStatus.Paired;
                return Observable.Return(true);
            });
        }

        public SimulatedCharacteristic GetCharacteristic(Guid uuid)
        {
            lock (sync)
            {
                if (!characteristics.TryGetValue(uuid, out var characteristic))
                {
                    characteristic = new SimulatedCharacteristic(this, uuid);
                    characteristics[uuid] = characteristic;
                }
                return characteristic;
            }
        }

        public IObservable<CharacteristicGattResult> Read(Guid characteristicUuid)
        {
            return WhenConnected(() =>
            {
                byte[] value;
                lock (sync)
                {
                    if (!reads.TryGetValue(characteristicUuid, out var values) || values.Count == 0)
                        return Observable.Throw<CharacteristicGattResult>(new BleException($"{Name}: characteristic {characteristicUuid} cannot be read"));
                    readCounts.TryGetValue(characteristicUuid, out var count);
                    // Reads walk the characteristic's queued values and then repeat the last one:
                    // with values A and B, reads give A, B, B, B.
                    value = values[Math.Min(count, values.Count - 1)];
                    readCounts[characteristicUuid] = count + 1;
                }
                return Observable.Return(new CharacteristicGattResult(GetCharacteristic(characteristicUuid), (byte[])value.Clone()));
            });
        }

        public IObservable<CharacteristicGattResult> Write(Guid characteristicUuid, byte[] value)
        {
            return WhenConnected(() =>
            {
                var data = (byte[])value.Clone();
                adapter.Record(new BleWrite(Name, characteristicUuid, data));
                Console.WriteLine($"ble write {Name} {characteristicUuid} {Convert.ToHexString(data).ToLowerInvariant()}");
                ReleaseNotification();
                return Observable.Return(new CharacteristicGattResult(GetCharacteristic(characteristicUuid), data));
            });
        }

        /// <summary>
        /// Takes the next queued notification and has its characteristic send it a moment later;
        /// notifications go out in the order the writes released them.
        /// </summary>
        void ReleaseNotification()
        {
            lock (sync)
            {
                // Every write, whatever its characteristic, takes from the first characteristic in
                // file order that still has values, so one queue empties before the next is used.
                var queue = notifications.FirstOrDefault(n => n.Values.Count > 0);
                if (queue.Values == null)
                    return;
                released.Enqueue(new CharacteristicGattResult(GetCharacteristic(queue.Characteristic), queue.Values.Dequeue()));
            }
            Task.Delay(NotificationDelay).ContinueWith(_ =>
            {
                // Holding this lock across dequeue and Notify keeps deliveries in release order
                // even when several delays end together.
                lock (released)
                {
                    CharacteristicGattResult next;
                    lock (sync)
                    {
                        next = released.Dequeue();
                    }
                    ((SimulatedCharacteristic)next.Characteristic).Notify(next);
                }
            });
        }

        public IObservable<T> WhenConnected<T>(Func<IObservable<T>> operation)
        {
            return Observable.Defer(() => Status == ConnectionStatus.Connected
                ? operation()
                : Observable.Throw<T>(new BleException($"{Name}: not connected")));
        }
    }

    internal class SimulatedCharacteristic : IGattCharacteristic
    {
        readonly SimulatedDevice device;
        readonly Subject<CharacteristicGattResult> notifications = new Subject<CharacteristicGattResult>();

        public SimulatedCharacteristic(SimulatedDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public bool IsNotifying { get; private set; }

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => notifications.AsObservable();

        public void Notify(CharacteristicGattResult result) => notifications.OnNext(result);

        public IObservable<CharacteristicGattResult> Write(byte[] value) => device.Write(Uuid, value);

        public IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false) => SetNotifying(true);

        public IObservable<CharacteristicGattResult> DisableNotifications() => SetNotifying(false);

        IObservable<CharacteristicGattResult> SetNotifying(bool on)
        {
            return device.WhenConnected(() =>
            {
                // Only sets the flag; the library also writes the configuration descriptor, and
                // useIndicationsIfAvailable is ignored here.
                IsNotifying = on;
                return Observable.Return(new CharacteristicGattResult(this, new byte[0]));
            });
        }
    }

    internal class GattService : IGattService
    {
        public GattService(Guid uuid, IDevice device)
        {
            Uuid = uuid;
            Device = device;
        }

        public Guid Uuid { get; }
        public IDevice Device { get; }
    }

    internal class AdvertisementData : IAdvertisementData
    {
        public AdvertisementData(byte[] manufacturerData, Guid[] serviceUuids)
        {
            ManufacturerData = manufacturerData;
            ServiceUuids = serviceUuids;
        }

        public byte[] ManufacturerData { get; }
        public Guid[] ServiceUuids { get; }
    }

    internal class ScanResult : IScanResult
    {
        public ScanResult(IDevice device, int rssi, IAdvertisementData advertisementData)
        {
            Device = device;
            Rssi = rssi;
            AdvertisementData = advertisementData;
        }

        public IDevice Device { get; }
        public int Rssi { get; }
        public IAdvertisementData AdvertisementData { get; }
    }

    public static class DeviceExtensions
    {
        public static bool IsConnected(this IDevice device) => Simulated(device).Status == ConnectionStatus.Connected;

        /// <summary>Connects, then emits the device and completes.</summary>
        public static IObservable<IDevice> ConnectWait(this IDevice device) => Simulated(device).Connect();

        /// <summary>
        /// The service UUID is ignored here; the characteristic is found by its own UUID alone.
        /// </summary>
        public static IObservable<CharacteristicGattResult> ReadCharacteristic(this IDevice device, Guid serviceUuid, Guid characteristicUuid)
            => Simulated(device).Read(characteristicUuid);

        public static IObservable<CharacteristicGattResult> WriteCharacteristic(this IDevice device, Guid serviceUuid, Guid characteristicUuid, byte[] value)
            => Simulated(device).Write(characteristicUuid, value);

        /// <summary>
        /// Returns a characteristic for every requested UUID, creating it on first use, without
        /// checking that the sensor has it.
        /// </summary>
        public static IObservable<IGattCharacteristic> GetKnownCharacteristics(this IDevice device, Guid serviceUuid, params Guid[] characteristicUuids)
        {
            var simulated = Simulated(device);
            return simulated.WhenConnected(() => characteristicUuids
                .Select(uuid => (IGattCharacteristic)simulated.GetCharacteristic(uuid))
                .ToObservable());
        }

        internal static SimulatedDevice Simulated(IDevice device)
        {
            return device as SimulatedDevice
                ?? throw new ArgumentException("Only devices found by CrossBleAdapter's scan are supported", nameof(device));
        }
    }
}
