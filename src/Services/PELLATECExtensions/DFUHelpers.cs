/*
 * Drives a Bluetooth firmware upgrade of a device through its DFU bootloader, using scan
 * advertisement data and firmware zip packs stored under a local FW folder. TryUpgrade is the
 * entry point: it disconnects the device, finds it in DFU mode or puts it there, and reads the
 * hardware and bootloader versions. It runs LegacyBoost when a version is unknown or too old,
 * uploads softdevice-plus-bootloader packs until the bootloader meets the latest firmware, then
 * uploads the application. Every upload goes through PipeDFUStreams, which extracts the init and
 * data packets and hands them to a callback that calls dfu.Start. Progress is counted in a shared
 * FWProcessSteps object and reported through DFUEvents and AppLogger.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ZalsaRio.Models;
using ZalsaRio.Services.Logger;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Plugin.XamarinNordicDFU;


namespace ZalsaRio.Services.PELLATECExtensions {
    static class DFUHelpers {

        static TimeSpan CONNECT_TIMEOUT = TimeSpan.FromSeconds( 5 );
        /// <summary>
        /// Passed to the disconnect call at the start of TryUpgrade.
        /// </summary>
        static TimeSpan OPERATION_TIMEOUT = TimeSpan.FromSeconds( 5 );

        /// <summary>
        /// Hardware versions LegacyBoost tries, in this order.
        /// </summary>
        static readonly int[] AvailableHWVersions = { 5, 2 };
        /// <summary>
        /// Bootloaders below this version, or of unknown version, go through LegacyBoost before the
        /// normal upgrade.
        /// </summary>
        public static readonly Version LegacyBoostVersion = new Version( 0, 1, 50 );
        /// <summary>
        /// Legacy boost packs tried for each hardware version, newest first; the comments in
        /// LegacyBoost give the reason for this order.
        /// </summary>
        static readonly Version[] LegacyVersions = { new Version( 0, 1, 4 ), new Version( 0, 1, 0 ) };

        /// <summary>
        /// Root folder for pack zips; every NextVersionPath from the manifest is resolved against
        /// it.
        /// </summary>
        static readonly string FWFolderPath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "FW" );


        /// <summary>
        /// DFU device detection is done using advertisement data. 
        /// </summary>
        public static Boolean IsInDFUMode( this IScanResult scanResult ) {

            var advertisementData = scanResult.AdvertisementData;

            // With at least eight manufacturer bytes, bit 4 of byte 2 alone decides and the
            // service UUIDs are ignored; for example byte 2 = 0x15 gives (0x15 >> 4) & 1 = 1, so
            // true. With shorter or no manufacturer data, the device counts as in DFU mode only
            // when it advertises the DFU service UUID.
            if ( ( advertisementData.ManufacturerData != null ) && ( advertisementData.ManufacturerData.Length >= 2 + 6 ) ) {

                return ( ( advertisementData.ManufacturerData[ 2 ] >> 4 ) & 0x1 ) == 1;

            }else {

                if( advertisementData.ServiceUuids !=null ) {
                    foreach ( var uuid in advertisementData.ServiceUuids ) {
                        if ( uuid == Bluetooth.DFU_SERVICE ) {
                            return true;
                        }
                    }
                }

            }


            return false;

        }

        /// <summary>
        /// Builds major.minor.patch from manufacturer bytes 3 to 6, or returns null when the data
        /// is short or the device is not in DFU mode. Bytes 5 and 6 form the major number through
        /// BitConverter in machine byte order, byte 4 is the minor and byte 3 the patch; bytes 3..6
        /// = 4, 1, 0, 0 give "0.1.4" on a little-endian device.
        /// </summary>
        public static String GetBootloaderVersion( this IScanResult scanResult ) {
            var advertisementData = scanResult.AdvertisementData;

            if ( advertisementData.ManufacturerData != null && advertisementData.ManufacturerData.Length >= 6 + 1 && scanResult.IsInDFUMode() ) {
                var bootloaderBytes = advertisementData.ManufacturerData.Skip( 3 ).Take( 4 ).ToArray();
                return $"{BitConverter.ToUInt16( bootloaderBytes, 2 )}.{bootloaderBytes[ 1 ]}.{bootloaderBytes[ 0 ]}";
            }

            return null;
        }

        /// <summary>
        /// Hardware version is byte 7 as a decimal string, e.g. 5 gives "5", which TryUpgrade uses
        /// as the manifest key; null with fewer than eight bytes.
        /// </summary>
        public static String GetHardwareVersion( this IScanResult scanResult ) {
            var advertisementData = scanResult.AdvertisementData;

            if ( advertisementData.ManufacturerData != null && advertisementData.ManufacturerData.Length >= 6 + 2 ) {
                return $"{advertisementData.ManufacturerData[ 7 ]}";
            }

            return null;
        }



        /// <summary>
        /// Scans for a device with the same name and reports whether its advertisement shows DFU
        /// mode. The first matching scan result races a five-second timer; the timer faults the
        /// task with TimeoutException, which the await rethrows, so a device that never shows up
        /// throws instead of returning false.
        /// </summary>
        public static async Task<Boolean> IsInDFUMode( IDevice device ) {

            Boolean inDFUMode = false;
            IDisposable scanner = null;

            var DeviceFound = false;
            var foundLock = new Object();

            // Have some timeout: sometimes discovery stops responding when eg battery runs out and connection cannot be recreated.
            var tcs = new TaskCompletionSource<Boolean>();
            // The timer checks DeviceFound under the same lock the match sets it, and both sides
            // use TrySet calls, so whichever side finishes second leaves the task unchanged.
            _ = Task.Delay( TimeSpan.FromSeconds( 5 ) ).ContinueWith( ( t ) => {
                lock ( foundLock ) {
                    if ( !DeviceFound ) {
                        scanner?.Dispose();
                        tcs.TrySetException( new TimeoutException() );
                    }
                }
            } );

            scanner = CrossBleAdapter.Current.Scan()
                .Subscribe( scanResult => {

                    // Devices are matched by name only.
                    if ( device.Name == scanResult.Device.Name ) {

                        inDFUMode = scanResult.IsInDFUMode();

                        lock ( foundLock ) {
                            DeviceFound = true;
                        }

                        // The scanner may still be null if a result arrives before Subscribe
                        // returns; the disposal after the wait covers that case.
                        scanner?.Dispose();
                        tcs.TrySetResult( true );
                    }
                } );

            await tcs.Task;
            scanner.Dispose();
            await Task.Delay( 2000 );

            return inDFUMode;

        }


        /// <summary>
        /// Tries a legacy bootloader boost pack for each hardware version in AvailableHWVersions
        /// and each version in LegacyVersions, returning true at the first successful upload. Each
        /// attempt increments steps.Step, waits five seconds and uploads the pack as a bootloader
        /// image. A verification failure waits for a restart, finds the device again and re-enters
        /// the bootloader before the next legacy version. A hardware-version failure skips to the
        /// next hardware version. The two listed response errors fall through to the next legacy
        /// version, and any other error returns false.
        /// </summary>
        public static async Task<Boolean> LegacyBoost( FWManifest manifest, DFU dfu, IDevice dfuDevice, String deviceName, FWProcessSteps steps ) {

            DFUResult legacyBoostResult = null;

            // For HW 4 device iOS / Android app accepts only 0.1.50 boost
            // Above 0.1.50 upgrades falls too.
            // 0.1.50 - 0.1.4 upgrades fine after 0.1.50 boost
            // But for some reason 0.1.0 upgrade fails at 93% everytime. But it works after 0.1.4 upgrade.

            foreach (var hwVer in AvailableHWVersions ) {
                foreach ( var bootloaderVer in LegacyVersions ) {

                    legacyBoostResult = null;
                    steps.Step++;

                    DFUEvents.OnStatusChanged?.Invoke( Status.CONNECTING_TO_RESTARTED_DEVICE );
                    await Task.Delay( 5000 ); // 0.1.10 has disconnect timeout of 30 seconds. Trying to connect right away causes some odd issue.

                    // Pack for this hardware and legacy bootloader version; its NextVersionPath
                    // names the zip under FWFolderPath.
                    var legacyPack = manifest.GetDeviceFWInfo( hwVer.ToString() ).FirmwareVersions[ bootloaderVer ];

                    AppLogger.LogEvent( new LoggerMessage() {
                        Hardware = $"{hwVer}",
                        Bootloader = $"{bootloaderVer}",
                        UpgradeInfo = $"LEGBL : BL {bootloaderVer} -> {legacyPack.NextVersionPath}",
                        Reference = "LegacyBoost"
                    }.GetEvent() );

                    // PipeDFUStreams throws FileNotFoundException when the zip is absent;
                    // TryUpgrade catches it and reports FAILED_TO_FIND_UPDATE_FILE.
                    await PipeDFUStreams( Path.Combine( FWFolderPath, legacyPack.NextVersionPath ), FirmwareUpgradeType.Bootloader, async ( InitPacket, DataPacket ) => {
                        legacyBoostResult = await dfu.Start( dfuDevice, DataPacket, InitPacket );
                    } );

                    if ( legacyBoostResult.UploadSuccess ) {
                        AppLogger.LogEvent( new LoggerMessage() {
                            Hardware = $"{hwVer}",
                            Bootloader = $"{bootloaderVer}",
                            UpgradeInfo = "LEGBL OK: " + legacyPack.NextVersionPath + " On Step " + steps.Step,
                            Reference = "LegacyBoostSuccess"
                        }.GetEvent() );

                        // Leaves the inner loop holding a successful result, which the check after
                        // the loop turns into true.
                        break;

                    }else {

                        if ( legacyBoostResult.extendedError == ExtendedErrors.NRF_DFU_EXT_ERROR_VERIFICATION_FAILED ) {

                            // On 0.1.0 this fails on 93% of upload. I have no clue why. It tries to reset by itself, but fails somehow and reverse to boost app.
                            DFUEvents.OnStatusChanged?.Invoke( Status.WAITING_DEVICE_RESTART );
                            await Task.Delay( 20000 );
                            // The device is found again without DFU mode expected and sent back
                            // into its bootloader; the new reference is used for the remaining
                            // attempts.
                            dfuDevice = await dfu.ScanDFUDevice( deviceName, false );
                            dfuDevice = await dfu.EnterBootloader( dfuDevice );
                            if ( dfuDevice == null )
                                return false;

                        } else if ( legacyBoostResult.extendedError == ExtendedErrors.NRF_DFU_EXT_ERROR_HW_VERSION_FAILURE ) {
                            // Try another HW version
                            break;
                        } else if ( legacyBoostResult.responseError == ResponseErrors.NRF_DFU_RES_CODE_OPERATION_NOT_PERMITTED ) {
                            // Nothing a user can do. Retry? This erros occurs when transmission (dat file) fails apperantly. 
                        } else if ( legacyBoostResult.responseError == ResponseErrors.NRF_DFU_RES_CODE_INVALID_PARAMETER ) {
                            // This is actually a random error. Retry.
                        } else{
                            return false;
                        }

                    }
                }

                // Reached when the inner loop ends by success, by a hardware-version failure or by
                // running out of legacy versions; only success returns here, and the other cases
                // move on to the next hardware version.
                if( legacyBoostResult.UploadSuccess) {
                    return true;
                }

            }

            // Every hardware version was tried without a successful upload.
            return false;

        }

        /// <summary>
        /// Returns a DFUResult whose OtherError names the step that failed, or else the result of
        /// the last upload. On success it waits for the device to restart, scans for it by name
        /// and, if found, puts the restarted device into sourceDevice.DeviceObject.
        /// </summary>
        public static async Task<DFUResult> TryUpgrade( DFU dfu, ZalsaRio.Models.Device sourceDevice, FWManifest manifest ) {

            DFUResult result = null;

            String hardwareRevision = null;

            CrossBleAdapter.AndroidConfiguration.RefreshServices = true;
            // Removes every "DFU" substring to get the base name used for all later scans, e.g.
            // "ABCDFU" becomes "ABC".
            var deviceName = sourceDevice.DeviceObject.Name.Replace( "DFU", "" );

            AppLogger.LogEvent( new LoggerMessage() {
                DeviceName = deviceName,
                Reference = "StartFirmwareUpgrade"
            }.GetEvent() );

            await sourceDevice.DeviceObject.DisconnectAndWaitDFU( OPERATION_TIMEOUT );

            // Locating DFU device...

            var dfuDevice = await dfu.ScanDFUDevice( deviceName, sourceDevice.IsInDFUMode );

            if ( dfuDevice == null ) {
                return new DFUResult() { OtherError = "COULD_NOT_FIND_DEVICE" };
            }


            // DFU service mode may be entered after device restart with or without bonding. Without bonding first kind of sole update (bootloader + Softdevice) will be performed.
            // It will restart device and will be able to get device bootloader version after that.

            if ( !( await IsInDFUMode( dfuDevice ) ) ) {

                AppLogger.LogFirmwareUpgrade( "Enter bootloader" );
                // Puts the original device into its bootloader and returns the device to talk to
                // from then on; null means it did not come back.
                dfuDevice = await dfu.EnterBootloader( sourceDevice.DeviceObject );

                if ( dfuDevice == null ) {
                    return new DFUResult() { OtherError = "COULD_NOT_RESTART_DEVICE" };
                }

            }

            // Read device hardware version and bootloader version

            AppLogger.LogFirmwareUpgrade( "Read device info" );

            String bootloader;
            try {
                // Advertisement data comes first; when the hardware byte is missing, both values
                // are read from the connected device instead. Any exception here becomes
                // FAILED_TO_READ_DEVICE_INFO.
                var scanResult = await dfu.ScanDFUResult( deviceName, true );
                hardwareRevision = scanResult.GetHardwareVersion();

                if ( hardwareRevision == null ) {
                    ( hardwareRevision, bootloader ) = await dfu.ReadDeviceInformation( dfuDevice );
                } else {
                    bootloader = scanResult.GetBootloaderVersion();
                }

            } catch ( Exception e ) {
                return new DFUResult() { OtherError = "FAILED_TO_READ_DEVICE_INFO" };
            }

            AppLogger.LogEvent( new LoggerMessage() {
                Hardware = hardwareRevision,
                Bootloader = bootloader
            }.GetEvent() );


            FWProcessSteps steps;

            // Takes the boost path when either version is unknown or the bootloader compares below
            // LegacyBoostVersion; a bootloader of "0.1.4" is below 0.1.50 and is boosted, while
            // "0.1.56" goes to the normal path.
            if ( ( hardwareRevision == null ) || ( ( bootloader == null ) || FWManifest.GetVersion( bootloader ) < LegacyBoostVersion ) ) {

                // Hard reset bootloader. Does not care about not knowing the version at all. This will be always tried.

                steps = FWProcessSteps.FromManifest( manifest.GetDeviceFWInfo( "5" ), new Version( "0.0.0" ), LegacyBoostVersion );

                // For the boost path, the step counts come from the "5" manifest entry and run
                // from 0.0.0 up to the boost version, because the real versions are not known
                // here.
                bool boostSuccess;
                try {
                    boostSuccess = await LegacyBoost( manifest, dfu, dfuDevice, deviceName, steps );
                } catch ( FileNotFoundException e ) {
                    return new DFUResult() { OtherError = "FAILED_TO_FIND_UPDATE_FILE" };
                }

                if ( boostSuccess ) {

                    DFUEvents.OnStatusChanged?.Invoke( Status.WAITING_DEVICE_RESTART );
                    await Task.Delay( 25000 ); // V_0.1.4 reboots after 10 seconds. Bootloader after further 10 seconds. 

                    // The boosted device is found again by its base name and then sent back into
                    // its bootloader for the normal upgrade.
                    dfuDevice = await dfu.ScanDFUDevice( deviceName, false );

                    if ( dfuDevice == null ) {
                        return new DFUResult() { OtherError = "COULD_NOT_FIND_BOOSTED_DEVICE" };
                    }

                    AppLogger.LogFirmwareUpgrade( "Enter bootloader after legacy boost" );
                    dfuDevice = await dfu.EnterBootloader( dfuDevice );

                    if ( dfuDevice == null ) {
                        return new DFUResult() { OtherError = "COULD_NOT_RESTART_BOOSTED_DEVICE" };
                    }

                    AppLogger.LogFirmwareUpgrade( "Read device info" );

                    try {

                        var scanResult = await dfu.ScanDFUResult( deviceName, true );
                        hardwareRevision = scanResult.GetHardwareVersion();

                        // The bootloader is read again only when the hardware byte is present;
                        // otherwise the null check below ends the upgrade.
                        if ( hardwareRevision != null ) {
                            bootloader = scanResult.GetBootloaderVersion();
                        }

                        AppLogger.LogEvent( new LoggerMessage() {
                            Hardware = hardwareRevision,
                            Bootloader = bootloader
                        }.GetEvent() );

                    } catch ( Exception e ) {
                        return new DFUResult() { OtherError = "FAILED_TO_READ_UPDATED_DEVICE_INFO" };
                    }

                    if ( hardwareRevision == null || bootloader == null ) {
                        return new DFUResult() { OtherError = "FAILED_TO_READ_UPDATED_DEVICE_INFO" };
                    }

                    // Sets the progress counter to 3 directly, however many attempts LegacyBoost
                    // counted.
                    steps.Step = 3;

                } else {
                    return new DFUResult() { OtherError = "BOOST_FAILED" };
                }
            } else {
                // Normal path: the step counts span from the current bootloader to the boost
                // version for this hardware.
                steps = FWProcessSteps.FromManifest( manifest.GetDeviceFWInfo( hardwareRevision ), new Version( bootloader ), LegacyBoostVersion );
            }


            try {

                var hwPack = manifest.GetDeviceFWInfo( hardwareRevision );

                FWManifestFirmware fwPack;
                var bootloaderUploadFailed = false;

                // Upgrades the softdevice and bootloader one pack at a time. The loop ends when
                // there is no next pack, leaving fwPack null so no application upload follows. It
                // also ends when the latest firmware's required bootloader is not above the
                // current one, keeping fwPack as the application pack, or when an upload fails.
                // Each pass reads the bootloader again from advertisement data, so the next
                // GetNextFirmware call sees the new version.
                while ( ( fwPack = hwPack.GetNextFirmware( bootloader ) ) != null ) {

                    if ( !( hwPack.LatestFirmware.RequiredBootloader > FWManifest.GetVersion( bootloader ) ) ) {
                        break;
                    }

                    var oldBL = bootloader;

                    AppLogger.LogEvent( new LoggerMessage() {
                        UpgradeInfo = $"BLSD : BL {bootloader} -> {fwPack.NextVersionPath}",
                        Reference = "Bootloader-Softdevice Upload"
                    }.GetEvent() );

                    steps.Step += 1;
                    result = null;
                    await PipeDFUStreams( Path.Combine( FWFolderPath, fwPack.NextVersionPath ), FirmwareUpgradeType.SoftdeviceBootloader, async ( InitPacket, DataPacket ) => {
                        result = await dfu.Start( dfuDevice, DataPacket, InitPacket );
                    } );


                    DFUEvents.OnStatusChanged?.Invoke( Status.WAITING_DEVICE_RESTART );

                    // The failed result is kept so the caller sees its errors; the flag stops the
                    // success placeholder below from overwriting it.
                    if ( !result.UploadSuccess ) {
                        bootloaderUploadFailed = true;
                        break;
                    }


                    // 0.1.56 have offical restart timeout of 30 seconds. 0.2.x have restart timeout of 20 seconds.

                    await Task.Delay( 15000 );
                    // After the fixed wait the device is found again by its base name, and its
                    // advertised bootloader version drives the next pass.
                    var scanResult = await dfu.ScanDFUResult( deviceName, true );

                    try {
                        bootloader = scanResult.GetBootloaderVersion();
                    } catch ( Exception e ) {
                        // Reboot was not successful.
                        return new DFUResult() { OtherError = "FAILED_TO_READ_UPDATED_DEVICE_INFO" };
                    }

                    // Update device reference for reconnect
                    dfuDevice = scanResult.Device;

                    AppLogger.LogEvent( new LoggerMessage() {
                        UpgradeInfo = $"BLSD OK : {oldBL} + {fwPack.NextVersionPath} = {bootloader}",
                        Reference = "Bootloader-Softdevice Upload"
                    }.GetEvent() );

                }

                // With no failure, result becomes a success placeholder, so the application step
                // and the final check have a value even when no bootloader pack was uploaded.
                if ( !bootloaderUploadFailed ) {
                    result = new DFUResult() { UploadSuccess = true };
                }

                // Should have version required by firmware
                // If not, then there was a problem with error reporting?
                // Either way, best to fail and look for the errors

                if ( fwPack != null && result.UploadSuccess ) {

                    steps.Step += 1;
                    result = null;

                    AppLogger.LogEvent( new LoggerMessage() {
                        UpgradeInfo = $"APP : BL {bootloader} -> {fwPack.NextVersionPath}",
                        Reference = "Application Upload"
                    }.GetEvent() );

                    // The pack that ended the loop was not uploaded there, and here it supplies
                    // the application image from its manifest.
                    await PipeDFUStreams( Path.Combine( FWFolderPath, fwPack.NextVersionPath ), FirmwareUpgradeType.Firmware, async ( InitPacket, DataPacket ) => {
                        result = await dfu.Start( dfuDevice, DataPacket, InitPacket );
                    } );

                    if ( result.UploadSuccess ) {

                        AppLogger.LogEvent( new LoggerMessage() {
                            UpgradeInfo = $"APP OK : BL {bootloader} New APP {fwPack.NextVersion} ({fwPack.NextVersionPath})",
                            Reference = "Application Upload"
                        }.GetEvent() );

                    }

                }

                // Runs after an application upload and also after the placeholder success; after a
                // fixed wait the device is scanned for again and, if found, stored in sourceDevice
                // so callers keep a current reference.
                if ( result.UploadSuccess ) {
                    AppLogger.LogFirmwareUpgrade( "Restart updated device" );
                    DFUEvents.OnStatusChanged?.Invoke( Status.WAITING_DEVICE_RESTART );
                    await Task.Delay( 20000 );
                    var restartedDevice = await dfu.ScanDFUDevice( deviceName, false );
                    if ( restartedDevice != null ) {
                        AppLogger.LogFirmwareUpgrade( "Cleanup restarted device" );
                        sourceDevice.DeviceObject = restartedDevice;
                    }

                }

            } catch ( FileNotFoundException e ) {
                // Covers a missing pack zip in any upload after the version checks.
                return new DFUResult() { OtherError = "FAILED_TO_FIND_UPDATE_FILE" };
            }

            return result;

        }

        /// <summary>
        /// Opens a firmware zip, reads its manifest.json to find the DatFile and BinFile entries
        /// for the requested upgrade type, copies both into memory streams and awaits the callback
        /// with them. The streams are disposed only after the callback finishes, so the callback
        /// must not keep them. Throws FileNotFoundException before opening anything when the zip
        /// does not exist.
        /// </summary>
        public static async Task PipeDFUStreams( String zipPath, FirmwareUpgradeType streamType, Func<Stream, Stream, Task> OnZIPExtracted ) {

            FWPackFiles files;

            if ( !File.Exists( zipPath ) ) {
                throw new FileNotFoundException();
            }

            using ( var zipStream = new FileStream( zipPath, FileMode.Open ) )

            {

                using ( var archive = new ZipArchive( zipStream, ZipArchiveMode.Read ) ) {

                    var manifestEntry = archive.Entries.Where( z => z.Name == "manifest.json" ).FirstOrDefault();

                    FWPackManifest manifest = null;
                    using ( Stream s = manifestEntry.Open() ) {
                        using ( StreamReader sr = new StreamReader( s ) ) {
                            manifest = JsonConvert.DeserializeObject<FWPackManifest>( sr.ReadToEnd() );
                        }
                    }


                    // Stays empty for any other upgrade type, and GetFiles then receives an empty
                    // key.
                    var manifestKey = "";

                    switch ( streamType ) {
                        case FirmwareUpgradeType.Bootloader:
                            manifestKey = FWPackManifest.BOOTLOADER;
                            break;
                        case FirmwareUpgradeType.Firmware:
                            manifestKey = FWPackManifest.APPLICATION;
                            break;
                        case FirmwareUpgradeType.SoftdeviceBootloader:
                            manifestKey = FWPackManifest.SOFTDEVICE_BOOTLOADER;
                            break;
                    }

                    files = manifest.GetFiles( manifestKey );

                    var initPacket = archive.Entries.Where( z => z.Name == files.DatFile ).FirstOrDefault();
                    var dataPacket = archive.Entries.Where( z => z.Name == files.BinFile ).FirstOrDefault();

                    // Memory streams take up quite a bit of RAM, but as they have to support reverse seeking which DeflateStream does not have support,
                    // it's the only feasible way to do this.
                    using ( var InitPacketStream = initPacket.Open() )
                    using ( var DataPacketStream = dataPacket.Open() )
                    using ( MemoryStream initp = new MemoryStream() )
                    using ( MemoryStream datap = new MemoryStream() ) {

                        await InitPacketStream.CopyToAsync( initp );
                        await DataPacketStream.CopyToAsync( datap );
                        // The callback runs on a thread-pool thread and is awaited, so any
                        // exception it throws reaches this method's caller.
                        await Task.Run( async () => {
                            await OnZIPExtracted( initp, datap );
                        } );

                    }

                }
            }


        }



    }
}
