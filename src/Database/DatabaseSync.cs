/*
 * Holds static state shared by the database classes: the one-slot lock a DatabaseContext holds
 * from construction to Dispose, the last saved settings, a separate clone handed to contexts, and
 * the first recorded error.
 */
using ZalsaRio.Services.Logger;
using System.Threading;

namespace ZalsaRio.Database
{
    public static class DatabaseSync
    {
        public static SemaphoreSlim DataBaseSyncLock = new SemaphoreSlim(1, 1);
        public static Settings SettingsCache = null;
        public static Settings SettingsPublicCache = null;

        private static string errorMessage = "";
        public static string ErrorMessage 
        {
            get
            {
                return errorMessage;
            }
            set
            {
                // A new error is stored only when none is held, and assigning "" clears it, so
                // later errors never overwrite the first one.
                if (value == "" || errorMessage == "")
                {
                    errorMessage = value;
                }
            }
        }
    }
}
