// Stand-in for the Plugin.BluetoothLE library: the types and interfaces the app uses to talk to
// the phone's Bluetooth LE stack. The simulated implementation is in SimulatedAdapter.cs and
// SimulatedDevice.cs.
using System;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus { Unknown, Unsupported, PoweredOff, PoweredOn }

    public enum ConnectionStatus { Disconnected, Connecting, Connected, Disconnecting }

    public enum PairingStatus { NotPaired, Paired }

    public class BleException : Exception
    {
        public BleException(string message) : base(message)
        {
        }
    }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
    }

    /// <summary>Settings that only the Android BLE stack honours.</summary>
    public class AndroidBleConfiguration
    {
        public bool ShouldInvokeOnMainThread { get; set; }
        public TimeSpan PauseBetweenInvocations { get; set; } = TimeSpan.FromMilliseconds(100);
        public bool RefreshServices { get; set; }
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        void StopScan();
        IObservable<IScanResult> Scan();
        IObservable<AdapterStatus> WhenStatusChanged();
        void OpenSettings();
    }

    public interface IAdvertisementData
    {
        byte[] ManufacturerData { get; }
        Guid[] ServiceUuids { get; }
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        int Rssi { get; }
        IAdvertisementData AdvertisementData { get; }
    }

    public interface IDevice
    {
        string Name { get; }
        Guid Uuid { get; }
        PairingStatus PairingStatus { get; }
        void CancelConnection();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<IGattService> DiscoverServices();
        IObservable<bool> PairingRequest();
    }

    public interface IGattService
    {
        Guid Uuid { get; }
        IDevice Device { get; }
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }
        bool IsNotifying { get; }
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
        IObservable<CharacteristicGattResult> Write(byte[] value);
        IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationsIfAvailable = false);
        IObservable<CharacteristicGattResult> DisableNotifications();
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(IGattCharacteristic characteristic, byte[] data)
        {
            Characteristic = characteristic;
            Data = data;
        }

        public IGattCharacteristic Characteristic { get; }
        public byte[] Data { get; }
    }

    /// <summary>One write a simulated sensor received, kept for the host and the tests.</summary>
    public record BleWrite(string Sensor, Guid Characteristic, byte[] Data);
}
