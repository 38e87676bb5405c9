using Newtonsoft.Json;
using System;
using Xamarin.Forms;

namespace ZalsaRio.Database
{
    /// <summary>
    /// Each instance holds the global database lock from construction until Dispose, so it must
    /// always be disposed, and never nested on one thread, or it deadlocks.
    /// </summary>
    public class DatabaseContext : IDisposable
    {
        public Settings settings = null;
        public Device device = null;

        public DatabaseContext(string DeviceName, bool AddNewDevice = false) : this()
        {
            if (DesignMode.IsDesignModeEnabled)
            {
                return;
            }

            // The lock taken in the chained constructor is released before throwing, since no
            // context is returned to dispose.
            if (DeviceName == null)
            {
                DatabaseSync.DataBaseSyncLock.Release();
                throw new Exception("Database Context: Device name is null");
            }

            // if device already exists assign it: if not create dummy
            if (settings.Devices.ContainsKey(DeviceName))
            {
                device = settings.Devices[DeviceName];
            }
            else if (AddNewDevice)
            {
                device = settings.Devices[DeviceName] = new Device { Name = DeviceName };
            }
            else
            {
                // An unknown device without AddNewDevice gets a detached instance that is not
                // stored in settings.
                device = new Device();
            }
        }

        public DatabaseContext()
        {
            if (DesignMode.IsDesignModeEnabled)
            {
                settings = new Settings();
                device = new Device();
                return;
            }

            //blocking other threads from using database while this one still operates with it, to prevent multithreading access problems
            DatabaseSync.DataBaseSyncLock.Wait();

            if (DatabaseSync.SettingsCache == null)
            {
                DatabaseSync.SettingsCache = DataBaseCore.Read();
                // Callers edit the public copy; the private cache stays the last saved state, so
                // Dispose can tell whether a save is needed.
                DatabaseSync.SettingsPublicCache = CloneSettings(DatabaseSync.SettingsCache);
            }
            this.settings = DatabaseSync.SettingsPublicCache;
        }

        private Settings CloneSettings(Settings sett) 
        {
            // Deep copy via a JSON round trip, so the copy shares no objects with the cached
            // settings.
            var settingsSerialized = JsonConvert.SerializeObject(sett);
            return JsonConvert.DeserializeObject<Settings>(settingsSerialized);
        }

        public void Dispose()
        {
            //comparsion via pointers
            if (DesignMode.IsDesignModeEnabled)
            {
                return;
            }
            // Reference comparison: since the public copy is never the cached object, this is true
            // on every dispose and the file is rewritten each time.
            if (DatabaseSync.SettingsCache != this.settings)
            {
                DataBaseCore.Update(this.settings);
                DatabaseSync.SettingsCache = this.settings;
                // A fresh public copy keeps later contexts from editing the object now held as the
                // saved cache.
                DatabaseSync.SettingsPublicCache = CloneSettings(DatabaseSync.SettingsCache);
            }
            // Released last so no other context can read the caches mid-update.
            DatabaseSync.DataBaseSyncLock.Release();
        }

    }
}
