/*
 * Stores the app's Settings object as one JSON file in the local application data folder and reads
 * it back. A static one-slot semaphore keeps Update and Read from running at the same time.
 * Failures are not thrown: the exception message goes to DatabaseSync.ErrorMessage. Read always
 * hands back a usable Settings object, and a fresh one replaces a missing, unreadable or null
 * result. In design mode, or if building the path fails, no folder path is combined.
 */
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;
using ZalsaRio.Services.Logger;
using System.Threading;

namespace ZalsaRio.Database
{
    public class DataBaseCore
    {
        /// <summary>
        /// One slot, so only one file read or write runs at a time; this lock is separate from
        /// DatabaseSync.DataBaseSyncLock.
        /// </summary>
        static SemaphoreSlim access = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Computed once when the class is first used.
        /// </summary>
        static readonly string DataBasePath = GetDatabasePath();

        static string GetDatabasePath()
        {
            try
            {

                if (DesignMode.IsDesignModeEnabled)
                {
                    return "";
                }
                return Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "settings.json");
            }
            catch (System.Exception e)
            {
                // ErrorMessage keeps only the first error until it is cleared.
                DatabaseSync.ErrorMessage = e.Message;
                return "";
            }
        }

        public static void Update(Settings settings)
        {
            // Serialized before the lock is taken, so the lock covers only the file write.
            var settingsSerialized = JsonConvert.SerializeObject(settings);

            access.Wait();
            try
            {
                File.WriteAllText(DataBasePath, settingsSerialized);
            }
            catch (System.Exception e)
            {
                DatabaseSync.ErrorMessage = e.Message;
            }
            finally
            {
                // Released in finally so a failed write cannot leave the semaphore taken.
                access.Release();
            }
        }

        public static Settings Read()
        {
            access.Wait();
            Settings settings = null;
            try
            {
                if (File.Exists(DataBasePath))
                {
                    var settingsJson = File.ReadAllText(DataBasePath);
                    settings = JsonConvert.DeserializeObject<Settings>(settingsJson);
                }
            }
            catch (System.Exception e)
            {
                DatabaseSync.ErrorMessage = e.Message;
            }
            finally
            {
                access.Release();
            }
            // Null here covers a missing file, a failed read, or JSON that deserializes to null.
            if (settings == null)
            {
                settings = new Settings();
            }

            return settings;
        }
    }
}
