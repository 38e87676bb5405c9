using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Plugin.BluetoothLE;
using ZalsaRio.Models;

namespace ZalsaRio.Services.PELLATECExtensions
{
    /// <summary>
    /// The bundled firmware manifest (FW/manifest.json): per hardware revision, the latest
    /// firmware and the package for each bootloader step.
    /// </summary>
    public class FWManifest
    {
        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        public Dictionary<string, FWManifestHardware> Hardware { get; set; } = new Dictionary<string, FWManifestHardware>();

        public FWManifestHardware GetDeviceFWInfo(string hardware)
        {
            return hardware != null && Hardware.TryGetValue(hardware, out var info) ? info : null;
        }

        public static Version GetVersion(string version)
        {
            return Constants.GetVersion(version);
        }

        public int CompareTo(FWManifest other)
        {
            return (Version ?? Constants.UnknownFirmware).CompareTo(other?.Version ?? Constants.UnknownFirmware);
        }
    }

    public class FWManifestHardware
    {
        public FWManifestFirmware LatestFirmware { get; set; }

        /// <summary>
        /// The package that takes a bootloader of the key's version one step further.
        /// </summary>
        public Dictionary<string, FWManifestFirmware> Bootloaders { get; set; } = new Dictionary<string, FWManifestFirmware>();

        [JsonIgnore]
        public Dictionary<Version, FWManifestFirmware> FirmwareVersions =>
            Bootloaders.ToDictionary(kv => FWManifest.GetVersion(kv.Key), kv => kv.Value);

        /// <summary>
        /// The bootloader/softdevice package while the bootloader is below what the latest
        /// firmware requires, then the application package.
        /// </summary>
        public FWManifestFirmware GetNextFirmware(string bootloader)
        {
            var current = FWManifest.GetVersion(bootloader);
            if (current < LatestFirmware.RequiredBootloader)
            {
                return FirmwareVersions.Where(kv => kv.Key <= current).OrderByDescending(kv => kv.Key).Select(kv => kv.Value).FirstOrDefault();
            }
            return LatestFirmware;
        }
    }

    public class FWManifestFirmware
    {
        public string NextVersionPath { get; set; }

        [JsonConverter(typeof(VersionConverter))]
        public Version NextVersion { get; set; }

        [JsonConverter(typeof(VersionConverter))]
        public Version RequiredBootloader { get; set; }

        [JsonConverter(typeof(VersionConverter))]
        public Version LatestFirmwareVersion { get; set; }
    }

    /// <summary>
    /// Counts the uploads of one upgrade; each new step is reported through StepChanged.
    /// </summary>
    public class FWProcessSteps
    {
        public static event Action<int, int> StepChanged;

        private int step;
        public int Step
        {
            get => step;
            set
            {
                step = value;
                StepChanged?.Invoke(step, TotalSteps);
            }
        }

        public int TotalSteps { get; private set; }

        /// <summary>
        /// Three legacy steps when the bootloader is older than legacyBoostVersion (the boost ends on
        /// step 3), one step per bootloader package up to the required bootloader, then the
        /// application.
        /// </summary>
        public static FWProcessSteps FromManifest(FWManifestHardware hardware, Version bootloader, Version legacyBoostVersion)
        {
            var total = 1;
            var current = bootloader;
            if (current < legacyBoostVersion)
            {
                total += 3;
                current = legacyBoostVersion;
            }
            while (hardware != null && current < hardware.LatestFirmware.RequiredBootloader)
            {
                var next = hardware.GetNextFirmware(current.ToString());
                if (next?.NextVersion == null || next.NextVersion <= current)
                    break;
                total++;
                current = next.NextVersion;
            }
            return new FWProcessSteps { TotalSteps = total };
        }
    }

    /// <summary>
    /// A DFU package's own manifest.json.
    /// </summary>
    public class FWPackManifest
    {
        public const string BOOTLOADER = "bootloader";
        public const string APPLICATION = "application";
        public const string SOFTDEVICE_BOOTLOADER = "softdevice_bootloader";

        [JsonProperty("manifest")]
        public Dictionary<string, FWPackFiles> Manifest { get; set; } = new Dictionary<string, FWPackFiles>();

        public FWPackFiles GetFiles(string key)
        {
            return Manifest.TryGetValue(key, out var files) ? files : null;
        }
    }

    public class FWPackFiles
    {
        [JsonProperty("dat_file")]
        public string DatFile { get; set; }

        [JsonProperty("bin_file")]
        public string BinFile { get; set; }
    }

    public static class FWDeviceExtensions
    {
        /// <summary>
        /// Cancels the connection and waits for the disconnect or the timeout; never throws.
        /// </summary>
        public static async Task DisconnectAndWaitDFU(this IDevice device, TimeSpan timeout)
        {
            try
            {
                if (device == null || !device.IsConnected())
                    return;
                var disconnected = device.WhenStatusChanged().Where(status => status == ConnectionStatus.Disconnected).Take(1).Timeout(timeout).ToTask();
                device.CancelConnection();
                await disconnected;
            }
            catch (Exception)
            {
            }
        }
    }
}
