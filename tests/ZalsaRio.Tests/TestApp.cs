using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using ExampleHost;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xunit;
using ZalsaRio.Database;
using ZalsaRio.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaRio.Tests
{
    /// <summary>
    /// Starts the app the way the phone does, through the example host, on a scratch settings
    /// folder and a file of simulated sensors.
    /// </summary>
    internal static class TestApp
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "zalsario-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Platform.Init();
        }

        public static string SettingsPath => Path.Combine(DataFolder, "settings.json");

        /// <summary>
        /// A new start of the app: the previous run is sent to sleep and forgotten, the settings
        /// file is replaced (null: none) and the simulated sensors are loaded.
        /// </summary>
        public static Application Start(string sensorsJson, string settingsJson = null, bool keepSettings = false)
        {
            Host.Quit();
            Services.BLEService.Current.Stop();
            if (!keepSettings)
            {
                if (settingsJson == null)
                    File.Delete(SettingsPath);
                else
                    File.WriteAllText(SettingsPath, settingsJson);
            }
            DatabaseSync.SettingsCache = null;
            DatabaseSync.SettingsPublicCache = null;
            DeviceList.Current.Clear();
            CrossBleAdapter.Load(sensorsJson ?? "{\"sensors\":[]}");
            return Host.Start(() => new App());
        }

        public static void Restart() => Start(null, keepSettings: true);

        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
