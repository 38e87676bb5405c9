/*
 * Routes app log events and errors to a fixed list of logger backends, gated by one shared enabled
 * flag. Enable and Disable switch every backend on or off and then set the flag. LogError and
 * LogEvent forward to the backends only while the flag is true, so anything logged before enabling
 * or after disabling is dropped. AutoEnable reads the debugging-info setting from the database and
 * calls Enable or Disable to match, or leaves the state alone when the setting is unknown. Every
 * one of these paths takes the same one-slot semaphore, so state changes and dispatches never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalsaRio.Database;
using ZalsaRio.Models;
using Xamarin.Essentials;


namespace ZalsaRio.Services.Logger {
    public static class AppLogger {
        /// <summary>
        /// Starts as null, so until Enable or Disable has run once, both transition checks below
        /// let the change through and the dispatch checks treat logging as off.
        /// </summary>
        public static bool? Enabled { get; private set; } = null; // true = enabled, false = disabled, null = not yet determined

        /// <summary>
        /// One-slot semaphore held across a whole transition, including each backend's awaited
        /// Enable or Disable, so a log call made meanwhile waits until the transition finishes.
        /// </summary>
        static SemaphoreSlim EnablingLock = new SemaphoreSlim( 1, 1 );

        /// <summary>
        /// Backends are switched and called in list order.
        /// </summary>
        static List<ILogger> Loggers = new List<ILogger>() {
            new LoggerDebugConsole(),
            new LoggerAppCenter()
        };


        public static async Task Enable() {
            await EnablingLock.WaitAsync();

            // Null also counts as not enabled, so the first call always runs every backend's
            // Enable.
            if ( Enabled != true ) {
                Log( "Enabling" );
                foreach ( var logger in Loggers ) {
                    await logger.Enable();
                }
                Enabled = true;
                Log( "Enabled" );
            } else {
                Log( "Skipping, because already enabled" );
            }

            EnablingLock.Release();
        }

        public static async Task Disable() {
            await EnablingLock.WaitAsync();

            if ( Enabled != false ) {
                Log( "Disabling" );
                foreach ( var logger in Loggers ) {
                    await logger.Disable();
                }
                Enabled = false;
                Log( "Disabled" );
            } else {
                Log( "Skipping, because already disabled" );
            }

            EnablingLock.Release();
        }

        /// <summary>
        /// Declared async void, so callers return at once and cannot await delivery or observe an
        /// exception thrown inside.
        /// </summary>
        public static async void LogError( LoggerError loggerError ) {
            await EnablingLock.WaitAsync();

            // Backends are called synchronously while the semaphore is held; entries logged while
            // disabled or undetermined are discarded, not queued.
            if ( Enabled == true ) {
                foreach ( var logger in Loggers ) {
                    logger.LogError( loggerError );
                }
            }

            EnablingLock.Release();
        }

        public static async void LogEvent( LoggerEvent loggerEvent ) {
            await EnablingLock.WaitAsync();

            if ( Enabled == true ) {
                foreach ( var logger in Loggers ) {
                    logger.LogEvent( loggerEvent );
                }
            }

            EnablingLock.Release();
        }



        /// <summary>
        /// Reads the setting in its own short-lived database context, which is disposed before any
        /// enabling work starts.
        /// </summary>
        public static async Task AutoEnable() {
            Log( "EnableIfAvailable" );

            DebuggingInfoSendStatus debuggingInfoSendStatus;
            using ( var databaseContext = new DatabaseContext() ) {
                debuggingInfoSendStatus = databaseContext.settings.DebugginInfoSend;
            }

            switch ( debuggingInfoSendStatus ) {
                case DebuggingInfoSendStatus.AllowSend:
                    await AppLogger.Enable();
                    break;
                case DebuggingInfoSendStatus.ForbidSend:
                    await AppLogger.Disable();
                    break;
                // Unknown leaves Enabled as it is, so it stays null if nothing has set it yet.
                case DebuggingInfoSendStatus.Unknown:
                    Log( "skipping enabling due to unknown state" );
                    break;
            }
        }

        // Simple logging - used just for debugging AppLogger for now
        [System.Diagnostics.Conditional( "DEBUG" )]
        static void Log( String message ) =>
            System.Diagnostics.Debug.WriteLine( $"AppLogger: {message}" );



        // Wrapper methods
        public static void LogError( Exception ex ) { LogError( new LoggerError( ex ) ); }

        /// <summary>
        /// These wrappers only build a LoggerEvent or LoggerError and pass it to the core dispatch
        /// methods, so they are subject to the same enabled gate.
        /// </summary>
        public static void LogEvent( LoggerEventType type, String message ) {
            LogEvent( new LoggerEvent( type, message ) );
        }

        public static void LogEvent( LoggerEventType type, Dictionary<String, String> properties ) {
            LogEvent( new LoggerEvent( type, properties ) );
        }

        public static void LogLifeCycleHook( String message ) {
            LogEvent( LoggerEventType.LifeCycleHooks, message );
        }

        public static void LogPageOpen( String pageName ) {
            LogEvent( LoggerEventType.PageOpen, pageName );
        }

        public static void LogFirmwareUpgrade( Dictionary<string, string> properties ) {
            LogEvent( LoggerEventType.FirmwareUpgrade, properties );
        }

        public static void LogFirmwareUpgrade( String message ) {
            LogEvent( new LoggerEvent( LoggerEventType.FirmwareUpgrade, message ) );
        }

        public static void LogCalibration( String message ) {
            LogEvent( new LoggerEvent( LoggerEventType.Calibration, message ) );
        }

        public static void LogDeviceSettings( String message ) {
            LogEvent( new LoggerEvent( LoggerEventType.DeviceSettings, message ) );
        }

    }
}
