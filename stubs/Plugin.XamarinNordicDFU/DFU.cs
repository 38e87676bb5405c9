// Stand-in for the Plugin.XamarinNordicDFU library: Nordic firmware upload (DFU) over the
// Plugin.BluetoothLE stand-in. The init packet and then the data packet are written to the DFU
// packet characteristic in chunks of at most 244 bytes; no protocol handshake is emulated.
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace Plugin.XamarinNordicDFU
{
    public class DFU
    {
        public const int MaxChunkSize = 244;
        static readonly Guid DfuService = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
        static readonly Guid DfuPacket = new Guid("8ec90002-f315-4f60-9fb8-838830daea50");
        static readonly Guid DeviceInformationService = new Guid("0000180A-0000-1000-8000-00805F9B34FB");
        static readonly Guid HardwareRevision = new Guid("00002A27-0000-1000-8000-00805F9B34FB");
        static readonly Guid FirmwareRevision = new Guid("00002A26-0000-1000-8000-00805F9B34FB");
        static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(10);
        static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(5);

        public async Task<DFUResult> Start(IDevice device, Stream dataPacket, Stream initPacket)
        {
            var clock = Stopwatch.StartNew();
            try
            {
                DFUEvents.OnStatusChanged?.Invoke(Status.CONNECTING);
                await Connect(device);

                DFUEvents.OnStatusChanged?.Invoke(Status.PREPROCESS);
                await Send(device, ReadAll(initPacket), null);

                DFUEvents.OnStatusChanged?.Invoke(Status.UPLOADING_FIRMWARE);
                await Send(device, ReadAll(dataPacket), clock);
                DFUEvents.OnTransferComplete?.Invoke(clock.Elapsed);

                // The sensor restarts into its application.
                DFUEvents.OnStatusChanged?.Invoke(Status.RESTARTING_DEVICE);
                DeviceExtensions.Simulated(device).InBootloader = false;
                device.CancelConnection();
                return new DFUResult { UploadSuccess = true };
            }
            catch (Exception ex)
            {
                return new DFUResult { UploadSuccess = false, OtherError = ex.Message };
            }
        }

        /// <summary>
        /// Finds the named sensor (also under its name with "DFU" appended) through the adapter's
        /// scan, or null after 10 s. The simulated sensor keeps its name in either mode, so
        /// inDfuMode does not narrow the search.
        /// </summary>
        public async Task<IScanResult> ScanDFUResult(string name, bool inDfuMode)
        {
            try
            {
                return await CrossBleAdapter.Current.Scan()
                    .Where(r => r.Device.Name == name || r.Device.Name == name + "DFU")
                    .Take(1)
                    .Timeout(ScanTimeout)
                    .ToTask();
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null; // the scan was stopped before the sensor was seen
            }
        }

        public async Task<IDevice> ScanDFUDevice(string name, bool inDfuMode)
        {
            return (await ScanDFUResult(name, inDfuMode))?.Device;
        }

        /// <summary>Restarts the sensor into its bootloader (DFU mode) and returns it.</summary>
        public Task<IDevice> EnterBootloader(IDevice device)
        {
            if (device != null)
            {
                DFUEvents.OnStatusChanged?.Invoke(Status.RESTARTING_DEVICE);
                device.CancelConnection();
                DeviceExtensions.Simulated(device).InBootloader = true;
            }
            return Task.FromResult(device);
        }

        /// <summary>Reads the hardware and firmware revision strings of the device information service.</summary>
        public async Task<(string, string)> ReadDeviceInformation(IDevice device)
        {
            await Connect(device);
            var hardware = await device.ReadCharacteristic(DeviceInformationService, HardwareRevision).Timeout(OperationTimeout);
            var firmware = await device.ReadCharacteristic(DeviceInformationService, FirmwareRevision).Timeout(OperationTimeout);
            return (Encoding.UTF8.GetString(hardware.Data), Encoding.UTF8.GetString(firmware.Data));
        }

        static async Task Connect(IDevice device)
        {
            if (!device.IsConnected())
            {
                await device.ConnectWait().Timeout(OperationTimeout);
            }
        }

        static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        static async Task Send(IDevice device, byte[] packet, Stopwatch progressClock)
        {
            for (var offset = 0; offset < packet.Length; offset += MaxChunkSize)
            {
                var chunk = new byte[Math.Min(MaxChunkSize, packet.Length - offset)];
                Array.Copy(packet, offset, chunk, 0, chunk.Length);
                await device.WriteCharacteristic(DfuService, DfuPacket, chunk).Timeout(OperationTimeout);
                if (progressClock != null)
                {
                    DFUEvents.OnFirmwareProgressChanged?.Invoke((float)(offset + chunk.Length) / packet.Length, progressClock.Elapsed);
                }
            }
        }
    }

    public class DFUResult
    {
        public bool UploadSuccess;
        public ExtendedErrors? extendedError;
        public ResponseErrors? responseError;
        public string OtherError;
    }
}
