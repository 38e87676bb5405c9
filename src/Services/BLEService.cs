/*
 * Runs the app's Bluetooth LE traffic for its device list from one shared instance. A background
 * scheduling loop works through per-device task queues, and a discovery mode forwards matching
 * advertisements to a callback. The public setters and update methods only queue a BLETask on a
 * device and pulse the scheduler. The loop then connects, reads or writes GATT characteristics,
 * and disconnects. SetMode moves between Schedule, Discovery, Pause, Sleep and Scan by stopping
 * and awaiting CurrentTask before starting new work. A CountdownEvent counts the current holders
 * of the adapter across scans, reads, writes and data-log transfers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BluetoothLE;
using System.Text;
using Xamarin.Essentials;
using ZalsaRio.Models;
using ZalsaRio.Services.Logger;
using Xamarin.Forms;
using Acr.UserDialogs;
using UnitsNet.Units;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Services
{
    /// <summary>
    /// A singleton reached through Current, because the constructor is private. Every method shares
    /// the fields below, and several of them run concurrently on the thread pool.
    /// </summary>
    internal class BLEService : IBLEService
    {
        /// <summary>
        /// Pause is the mode that Pause() polls for, and Scan is held only while ScanDevice runs
        /// its one-off scan.
        /// </summary>
        public enum ServiceMode
        {
            Schedule, Discovery, Pause, Sleep, Scan
        }
        /// <summary>
        /// Duration bounds each presence scan in ScannedDevices and is the short retry gap.
        /// Interval spaces scans, and Interval minus Duration (60 − 7 = 53 s) is the time budget of
        /// one DoRoutineTasks call.
        /// </summary>
        private readonly TimeSpan ActivityScanInterval = TimeSpan.FromSeconds(60);
        private readonly TimeSpan ActivityScanDuration = TimeSpan.FromSeconds(7);

        /// <summary>
        /// DoActivityScan scans only once the clock has passed this value. It starts at now, so the
        /// first pass scans, and Start sets it 3 s in the past for the same effect.
        /// </summary>
        private DateTime NextActivityScan = DateTime.Now;

        /// <summary>
        /// PulseScheduler swaps and cancels this source, and each loop pass links its token to
        /// whichever source is current when the pass begins.
        /// </summary>
        private CancellationTokenSource priorityCancellation = new CancellationTokenSource();
        /// <summary>
        /// Guards creating and clearing scheduleCancellation, which SetMode reads from other
        /// threads to decide whether a loop exists.
        /// </summary>
        private object scheduleLock = new object();
        private CancellationTokenSource scheduleCancellation;
        /// <summary>
        /// Set by Start, so the next loop pass skips priority tasks and goes straight to the
        /// activity scan. The pass clears it after that scan.
        /// </summary>
        private bool priorityScan = false;
        private ServiceMode Mode = ServiceMode.Sleep;
        /// <summary>
        /// Counts holders of the adapter, starting at zero (set). It is also the monitor locked by
        /// GetAdapter, IncrementAdapter and ReleaseAdapter.
        /// </summary>
        private readonly CountdownEvent adapterLock = new CountdownEvent(0);
        private IList<Device> scheduleDevices;
        /// <summary>
        /// The running schedule loop, or a task that waits on endDiscovery. SetMode awaits it so
        /// old work has ended before new work starts.
        /// </summary>
        private Task CurrentTask = Task.CompletedTask;
        /// <summary>
        /// The task popped in DoPriorityTasks. It is pushed back onto its device if the pass is
        /// cancelled while it runs.
        /// </summary>
        private BLETask BLETaskInProcess;
        /// <summary>
        /// 0 or 1, changed only with Interlocked.Exchange; 1 means a schedule loop has been started
        /// and not yet stopped.
        /// </summary>
        private int scheduleRunning = 0;
        /// <summary>
        /// Non-null while a discovery subscription exists. That subscription also holds one count
        /// on adapterLock, which DoStopDiscoveryScan releases.
        /// </summary>
        private IDisposable discoveryScanDispose;
        /// <summary>
        /// Read at the moment of each discovery result, so it can be set before or after the mode
        /// changes to Discovery.
        /// </summary>
        private Action<IScanResult> OnScanResult;
        /// <summary>
        /// Completing it ends the CurrentTask created by DoStartDiscoveryScan, which lets SetMode's
        /// await return.
        /// </summary>
        private TaskCompletionSource<Object> endDiscovery;
        /// <summary>
        /// Changed only in SetMode's foreground branch, which Start and Stop reach. The loop reads
        /// it on every pass.
        /// </summary>
        private bool IsForeground;
        /// <summary>
        /// Pause stores the mode here and Resume switches back to it.
        /// </summary>
        private ServiceMode savedMode;
        /// <summary>
        /// Command prefixes written to the command characteristic. The setters below append a
        /// one-byte argument, a packed payload or a timestamp to them.
        /// </summary>
        private static readonly byte[] cmdStopCalibration = new byte[] { 0x74, 0x70 };
        private static readonly byte[] cmdStartCalibration = new byte[] { 0x74, 0x73, 0x00, 0x51 };
        // + zone status           
        private static readonly byte[] cmdBuzzerStatus = new byte[] { 0x74, 0xA1 };
        // + mode          
        private static readonly byte[] cmdCo2Mode = new byte[] { 0x74, 0xA2 };
        private static readonly byte[] cmdCo2Standard = new byte[] { 0x74, 0xA3 };
        // + zone u16[4]          
        private static readonly byte[] cmdCo2Custom = new byte[] { 0x74, 0xA4 };
        // + value
        private static readonly byte[] cmdMeasurementInterval = new byte[] { 0x90 };
        // + value
        private static readonly byte[] cmdOpenChar = new byte[] { 0x91 };
        // + value
        private static readonly byte[] cmdBLERange = new byte[] { 0x92 };

        /// <summary>
        /// Created once by the static initializer, so the constructor runs the first time the type
        /// is touched.
        /// </summary>
        public static BLEService Current { get; private set; } = new BLEService();

        /// <summary>
        /// Under the designer no device list is bound and the adapter configuration is left alone.
        /// Otherwise the schedule works on the shared DeviceList.Current and adapter calls on
        /// Android are set to run on the main thread.
        /// </summary>
        private BLEService()
        {
            // In design mode scheduleDevices stays null, so the scheduling methods that enumerate
            // it must not run there.
            if (!DesignMode.IsDesignModeEnabled)
            {
                scheduleDevices = DeviceList.Current;
                CrossBleAdapter.AndroidConfiguration.ShouldInvokeOnMainThread = true;
            }
        }

        /// <summary>
        /// Stops any running scan, asks for a priority scan, and back-dates the next activity scan
        /// by 3 s so the first pass scans at once. It keeps the current mode, so SetMode takes only
        /// its foreground branch, which does nothing if the service is already foreground.
        /// </summary>
        public void Start()
        {
            CancelIfActiveScan();
            priorityScan = true;
            NextActivityScan = DateTime.Now.AddSeconds(-3);
            SetMode(Mode, true);
        }

        /// <summary>
        /// Keeps the mode and clears the foreground flag. A discovery scan is stopped directly,
        /// while a schedule loop ends itself when its pass sees IsForeground false.
        /// </summary>
        public void Stop()
        {
            SetMode(Mode, false);
        }

        /// <summary>
        /// After stopping a running scan it blocks the calling thread for 2 s before Start
        /// continues, so Start itself takes up to 2 s on that path.
        /// </summary>
        private void CancelIfActiveScan()
        {
            if (CrossBleAdapter.Current.IsScanning)
            {
                CrossBleAdapter.Current.StopScan();
                Task.Delay(2000).Wait();
            }
        }

        /// <summary>
        /// Only Schedule and Discovery have running work; Pause, Sleep and Scan just leave the old
        /// work stopped. On a mode change the old work is stopped and awaited before Mode is
        /// updated, and new work starts only when the service is in the foreground by then.
        /// </summary>
        private void SetMode(ServiceMode mode, bool foreground)
        {
            if (Mode != mode)
            {
                // The switch runs on the thread pool and the caller returns at once, so Mode still
                // holds the old value right after SetMode returns. Pause and ScanDevice poll for
                // this reason.
                Task.Run(async () =>
                {
                    switch (Mode)
                    {
                        case ServiceMode.Schedule: 
                            DoStopDashboardScheduling();
                            // DoStopDashboardScheduling cancels the loop's token, and this await
                            // returns only after the loop's current pass has unwound.
                            await CurrentTask;
                            break;
                        case ServiceMode.Discovery:
                            DoStopDiscoveryScan();
                            await CurrentTask;
                            break;
                    }
                    // Example: switching from Schedule to Pause cancels the loop, awaits it, then
                    // sets Pause and starts nothing, because Pause has no work.
                    Mode = mode;
                    // Read when the old work has finished, not when SetMode was called, so a Stop
                    // issued meanwhile keeps the new mode idle.
                    if (IsForeground)
                    {
                        switch (Mode)
                        {
                            case ServiceMode.Schedule:
                                DoDashboardScheduling();
                                break;
                            case ServiceMode.Discovery:
                                DoStartDiscoveryScan();
                                break;
                        }
                    }
                });
            }
            else if (IsForeground != foreground)
            {
                // Set at once, so the calls that follow (the page appearing after a start, a start
                // right after a stop) see the new state.
                IsForeground = foreground;
                Task.Run(async () =>
                {
                    // Only discovery is stopped here. A schedule loop checks IsForeground after
                    // each pass and stops itself.
                    if (!foreground && Mode == ServiceMode.Discovery)
                    {
                        DoStopDiscoveryScan();
                        await CurrentTask;
                    }
                    if (IsForeground)
                    {
                        switch (Mode)
                        {
                            case ServiceMode.Schedule:
                                // A null source means no loop is running, so a new one is started.
                                // Otherwise the running loop is woken from its delay by
                                // PulseScheduler.
                                if (scheduleCancellation == null)
                                {
                                    DoDashboardScheduling();
                                }
                                else
                                {
                                    PulseScheduler();
                                }
                                break;
                            case ServiceMode.Discovery:
                                // Starts a scan only if none is subscribed, so two foreground
                                // calls in a row do not open two scans.
                                if (discoveryScanDispose == null)
                                {
                                    DoStartDiscoveryScan();
                                }
                                break;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Reads each Gatt in order and returns the non-null results. The list is empty when the
        /// device is missing or disconnected. With reEntrance true the method joins an adapter hold
        /// its caller already owns (ReadDataLog) through IncrementAdapter instead of taking a new
        /// one.
        /// </summary>
        async Task<List<CharacteristicGattResult>> ReadCharacteristics(IDevice device, List<Gatt> uuids, CancellationToken masterToken, bool reEntrance = false)
        {
            var gattResults = new List<CharacteristicGattResult>();

            if (device == null || !device.IsConnected())
                return gattResults;

            if (reEntrance)
            {
                if (!IncrementAdapter())
                    return gattResults;
            }
            else if (!GetAdapter(masterToken))
                return gattResults;

            try
            {
                // The Select is lazy, so each read starts only when the foreach below reaches it,
                // and reads run one after another. TakeWhile stops producing reads once the token
                // is cancelled. Example: three Gatts with cancellation during the first read give
                // at most one result.
                var readTasks = uuids.TakeWhile(_ => !masterToken.IsCancellationRequested).Select(async gatt =>
                {
                    try
                    {
                        // A read with no reply within OperationTimeout raises TimeoutException,
                        // and cancellation raises TaskCanceledException. Both yield null for that
                        // Gatt only.
                        return await device.ReadCharacteristic(gatt.Service, gatt.Characteristic).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(masterToken);
                    }
                    catch (BleException ex)
                    {
                        // A BleException is handed to Bluetooth.PairingIsValid with the device,
                        // and that Gatt yields null.
                        Bluetooth.PairingIsValid(device, ex);
                    }
                    catch (TimeoutException) { }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        // Any other failure on the LMT characteristic marks the device as legacy
                        // and yields null. Other failures are wrapped in BLEException, which
                        // surfaces at the await below and is logged by the outer catch, ending the
                        // batch with the results gathered so far.
                        if (gatt == Gatt.LMT)
                        {
                            Bluetooth.MarkLegacyDevice(device);
                            return null;
                        }

                        throw new Bluetooth.BLEException($"ReadCharacteristics {device.Name}", ex);
                    }
                    return null;
                });
                if (readTasks != null)
                {
                    foreach (var readTask in readTasks.Where(t => t != null))
                    {
                        // Each read holds one more adapter count while it is awaited, and the
                        // finally releases it even if the read throws.
                        IncrementAdapter();
                        try
                        {
                            var gattResult = await readTask;
                            if (gattResult != null)
                            {
                                gattResults.Add(gattResult);
                            }
                        }
                        finally
                        {
                            ReleaseAdapter();
                        }
                        // Waits the configured pause between consecutive adapter operations.
                        await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations);
                    }
                }
            }
            catch(TimeoutException) { }
            catch(TaskCanceledException) { }
            catch (Exception ex) 
            { 
                AppLogger.LogError(ex); 
            }
            finally
            {
                // Releases the hold taken by IncrementAdapter or GetAdapter at the top. Early
                // returns before the try take no hold and release none.
                ReleaseAdapter();
            }
            return gattResults;
        }

        /// <summary>
        /// Runs a request/notification exchange driven by task.DataLogger. For every request the
        /// logger emits, the request bytes are written to the command characteristic, and the
        /// notifications that follow are fed to DataLogger.Read. When the logger's request stream
        /// completes, the method returns true. A failure or a notification timeout ends it with
        /// false.
        /// </summary>
        async Task<bool> ReadDataLog(IDevice device, BLETask task, CancellationToken token)
        {
            bool result = false;
            if (device == null || !device.IsConnected())
                return result;

            if (!GetAdapter(token))
                return result;

            // Disable-notification calls that are still pending. The finally waits up to 10 s for
            // any left here before releasing the adapter.
            var cleanups = new List<Task<CharacteristicGattResult>>();
            IDisposable receiver = null;
            try
            {
                if (task.DataLogger.PreprocessUuids.Count > 0)
                {
                    // reEntrance is true because this method already holds the adapter from
                    // GetAdapter above.
                    var gattResults = await ReadCharacteristics(device, task.DataLogger.PreprocessUuids, token, true);
                    task.DataLogger.AssignPreprocessGatts(gattResults);
                }
                IGattCharacteristic cNotif, cCommand;
                try
                {
                    cNotif = await device.GetKnownCharacteristics(task.Read.Service, task.Read.Characteristic).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(token);
                    await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations);
                    cCommand = await device.GetKnownCharacteristics(task.Write.Service, task.Write.Characteristic).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(token);
                }
                catch (TaskCanceledException ex)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    return false;
                }
                // Both characteristics are needed: requests go to the write one and replies arrive
                // on the read one. The finally still releases the adapter.
                if (cCommand == null || cNotif == null)
                    return false;

                var readtcs = new TaskCompletionSource<bool>();
                receiver = null;
                // Takes requests only while no result has been set and the token is live. Each
                // request runs in an async handler, so handlers are not awaited by the stream.
                var requests = task.DataLogger.WhenDataRequested().TakeWhile(_ => !result && !token.IsCancellationRequested).Subscribe(async req =>
                    {
                        IncrementAdapter();
                        try
                        {
                            // Drops the previous request's receiver and turns notifications off
                            // before the next exchange begins.
                            await DisableNotificationsAsync(cNotif);
                            CharacteristicGattResult gattResult = null;

                            // The receiver is subscribed before the command is written and
                            // notifications are enabled after it. If no notification arrives
                            // within OperationTimeout, the Timeout error ends the read with false,
                            // as does completion of the notification stream.
                            receiver = cNotif.WhenNotificationReceived()
                            .TakeWhile(_ => !token.IsCancellationRequested)
                            .Timeout(Bluetooth.OperationTimeout)
                            .Subscribe(gattResult =>
                            {
                                try
                                {
                                    task.DataLogger.Read(gattResult);
                                }
                                catch (Exception ex)
                                {
                                    // A DataLogger.Read failure faults readtcs, so the await below
                                    // rethrows it into the outer catch, which logs it.
                                    readtcs.TrySetException(ex);
                                }
                            }, ex => readtcs.TrySetResult(false), () => readtcs.TrySetResult(false));

                            if (!token.IsCancellationRequested)
                            {
                                gattResult = await cCommand.Write(req.Value).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(token);
                            }

                            if (!token.IsCancellationRequested)
                             await cNotif.EnableNotifications(false).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(token);
                        }
                        catch (TaskCanceledException ex)
                        {
                            readtcs.TrySetResult(false);
                        }
                        catch (TimeoutException ex)
                        {
                            readtcs.TrySetResult(false);
                        }
                        catch(Exception ex)
                        {
                            readtcs.TrySetResult(false);
                        }
                        finally
                        {
                            ReleaseAdapter();
                        }
                    },
                    async () =>
                    {
                        try
                        {
                            await DisableNotificationsAsync(cNotif);
                        }
                        catch (TimeoutException ex) { }
                        catch (Exception ex) { }
                        readtcs.TrySetResult(true);
                    });
                // Start is called only after the request subscription exists, then the method
                // waits for readtcs. Complete runs only if readtcs did not fault.
                task.DataLogger.Start();
                result = await readtcs.Task;
                task.DataLogger.Complete();
            }
            catch (TimeoutException ex) { }
            catch (TaskCanceledException ex) { }
            catch (Exception ex)
            {
                AppLogger.LogError(ex);
            }
            finally
            {
                if (cleanups.Count > 0)
                {
                    Task<CharacteristicGattResult>[] wl;
                    lock (cleanups)
                    {
                        wl = cleanups.ToArray();
                    }
                    Task.WaitAll(wl, TimeSpan.FromSeconds(10));
                }
                ReleaseAdapter();
            }
            return result;

            // Disposes the current receiver, which it shares with the handlers through the
            // captured variable. If the characteristic is notifying, it disables notifications
            // under an extra adapter count, and lists the pending call in cleanups until it
            // finishes.
            async Task DisableNotificationsAsync(IGattCharacteristic characteristic)
            {
                receiver?.Dispose();
                if (characteristic.IsNotifying)
                {
                    Task<CharacteristicGattResult> disableTask = null;
                    IncrementAdapter();
                    try
                    {
                        disableTask = characteristic.DisableNotifications().Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(token);
                        lock (cleanups)
                        {
                            cleanups.Add(disableTask);
                        }
                        await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations);
                        await disableTask;
                    }
                    catch (TimeoutException ex) { }
                    catch (Exception ex) { }
                    finally
                    {
                        ReleaseAdapter();
                        if (disableTask != null)
                        {
                            lock (cleanups)
                            {
                                cleanups.Remove(disableTask);
                            }
                        }
                    }
                    disableTask = null;
                }
            }
        }

        /// <summary>
        /// Writes PartialLogger.Command once. If the write produced a result, the method repeatedly
        /// pauses, reads the read characteristic and asks PartialLogger.Next whether to read again.
        /// The return value reflects only the initial write. Example: a successful write followed
        /// by a read that times out returns true after one read attempt.
        /// </summary>
        async Task<bool> ReadPartialDataLog(IDevice device, BLETask task, CancellationToken masterToken)
        {
            bool result = false;
            if (device == null || !device.IsConnected())
                return result;

            if (!GetAdapter(masterToken))
                return result;

            try
            {
                try
                {
                    var gattResult = await device.WriteCharacteristic(task.Write.Service, task.Write.Characteristic, task.PartialLogger.Command).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(masterToken);
                    result = gattResult != null;
                }
                catch (TimeoutException ex) { }
                catch (TaskCanceledException ex) { }
                bool next = result;
                // The loop ends when Next returns false, when a read times out or is cancelled, or
                // when the pause is cancelled, because next stays false in each case.
                while (next)
                {
                    next = false;
                    try
                    {
                        await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations, masterToken);
                    }
                    catch (TaskCanceledException ex)
                    {
                        next = false;
                        continue;
                    }
                    try
                    {
                        var gattResult = await device.ReadCharacteristic(task.Read.Service, task.Read.Characteristic).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(masterToken);
                        if (!masterToken.IsCancellationRequested)
                        { 
                            next = await task.PartialLogger.Next(gattResult);
                        }
                    }
                    catch (TaskCanceledException ex) { }
                    catch (TimeoutException ex) { }
                }
            }
            catch(Exception ex) { AppLogger.LogError(ex); }
            finally
            {
                ReleaseAdapter();
            }
            return result;
        }

        /// <summary>
        /// Returns true when the write observable yields a non-null result, and false on timeout or
        /// cancellation. Other errors are logged and rethrown as BLEException after the finally
        /// releases the adapter; ExecuteTasks catches that type.
        /// </summary>
        async Task<bool> WriteCharacteristic(IDevice device, Gatt gatt, byte[] value, CancellationToken masterToken)
        {
            bool result = false;
            if (device == null || !device.IsConnected())
                return result;

            if (!GetAdapter(masterToken))
                return result;

            try
            {
                var gattResult = await device.WriteCharacteristic(gatt.Service, gatt.Characteristic, value).Timeout(Bluetooth.OperationTimeout).FirstOrDefaultAsync().ToTask(masterToken);
                result = gattResult != null;
            }
            catch (TimeoutException ex) { }
            catch (TaskCanceledException ex) { }
            catch (Exception ex)
            {
                AppLogger.LogError(ex);
                throw new Bluetooth.BLEException($"WriteCharacteristic {device.Name}", ex);
            }
            finally
            {
                ReleaseAdapter();
            }
            return result;
        }

        /// <summary>
        /// Called by SetMode and by the loop itself when it goes to background. Resetting the flag
        /// lets DoDashboardScheduling start a fresh loop later.
        /// </summary>
        private void DoStopDashboardScheduling()
        {
            lock (scheduleLock)
            {
                if (scheduleCancellation != null)
                {
                    scheduleCancellation?.Cancel();
                    scheduleCancellation = null;
                }
                Interlocked.Exchange(ref scheduleRunning, 0);
            }            
        }

        private void DoDashboardScheduling()
        {
            // Only one scheduling loop may run. DoStopDashboardScheduling resets the flag to 0 so
            // a later call can start a new loop.
            if (Interlocked.Exchange(ref scheduleRunning, 1) != 0)
                return;

            // The token is captured under the lock, so the loop keeps watching its own source even
            // after the field is cleared.
            CancellationToken serviceToken;
            lock (scheduleLock)
            {
                scheduleCancellation = new CancellationTokenSource();
                serviceToken = scheduleCancellation.Token;
            }

            // Stored so SetMode can await the loop's end.
            CurrentTask = Task.Run(async () =>
            {
                while (!serviceToken.IsCancellationRequested)
                {
                    // A fresh linked token on each pass, released at its end. PulseScheduler
                    // cancels the priority source, which aborts the current step or delay, and the
                    // next pass picks up the replacement source.
                    using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(serviceToken, GetPriorityToken());
                    CancellationToken linkedToken = linkedSource.Token;
                    DateTime start = DateTime.Now;
                    bool completed = true;
                    try
                    {
                        // Steps run in order: priority tasks, activity scan, routine tasks. Each
                        // runs only while the previous step reported it was not cancelled.
                        // Example: PulseScheduler during routine tasks makes DoRoutineTasks return
                        // false, the delay is skipped, and the next pass starts with priority
                        // tasks at once.
                        if (!linkedToken.IsCancellationRequested && !priorityScan)
                        {
                            completed = await DoPriorityTasks(linkedToken);
                        }
                        // The scan and routine tasks run only in the foreground, while priority
                        // tasks run in the background too.
                        if (IsForeground && completed)
                        {
                            completed = await DoActivityScan(linkedToken);
                            priorityScan = false;
                        }
                        if (IsForeground && completed)
                        {
                            completed = await DoRoutineTasks(linkedToken);
                        }
                        // The loop ends itself here, and clearing the source lets a later return
                        // to the foreground start a new loop.
                        if (!IsForeground)
                        {
                            DoStopDashboardScheduling();
                            break;
                        }
                        if (completed)
                        {
                            var delaytm = CalculateDelay();
                            // CalculateDelay returns at least 3 s. A pulse cancels the delay
                            // through linkedToken, and the catch below starts the next pass.
                            if (delaytm > TimeSpan.FromSeconds(1))
                                await Task.Delay(delaytm, linkedToken);
                        }
                    }
                    catch (TaskCanceledException ex)
                    {
                        var why = serviceToken.IsCancellationRequested ? "service" : "task";
                    }
                    catch (Exception ex) { }
                }
            });
        }

        /// <summary>
        /// Keeps the foreground flag, so the loop starts at once only if the service is already in
        /// the foreground.
        /// </summary>
        public void StartDashboardScheduling()
        {
            SetMode(ServiceMode.Schedule, IsForeground);
        }

        /// <summary>
        /// Must be read fresh on each pass, because PulseScheduler replaces the source.
        /// </summary>
        private CancellationToken GetPriorityToken()
        {
            return priorityCancellation.Token;
        }

        /// <summary>
        /// Installs a new source before cancelling the old one. Passes linked to the old token
        /// abort their current step or delay, and the next pass links to the new, uncancelled
        /// token.
        /// </summary>
        private void PulseScheduler()
        {
            var last = Interlocked.Exchange(ref priorityCancellation, new CancellationTokenSource());
            last.Cancel();
        }

        /// <summary>
        /// Repeatedly takes the first connectable device that has priority tasks and runs one
        /// popped task alone. It returns true when no such device is left and false when cancelled.
        /// A task interrupted by cancellation, for example by the pulse that a newly queued task
        /// triggers, is pushed back so a later pass runs it.
        /// </summary>
        async Task<bool> DoPriorityTasks(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var priorityDevice = scheduleDevices.FirstOrDefault(dev => dev.CanConnect() && dev.PriorityTasksCount() > 0);
                if (priorityDevice == null)
                    return true;

                BLETaskInProcess = priorityDevice.PopTask();
                if (BLETaskInProcess != null)
                {
                    try
                    {
                        await ExecuteTasks(priorityDevice, new List<BLETask> { BLETaskInProcess }, token);
                    }
                    finally
                    {
                        if (token.IsCancellationRequested)
                            priorityDevice.PushTask(BLETaskInProcess);
                        BLETaskInProcess = null;
                    }
                }
            }
            return !token.IsCancellationRequested;
        }

        /// <summary>
        /// Returns true without scanning until NextActivityScan. Devices on the list that are not
        /// seen are set to OutOfRange. The next scan time then depends on how many devices were
        /// seen: none gives 7 s, some but not all give 60 s, and all give 120 s. Example: 3 devices
        /// with 2 seen schedules the next scan 60 s later.
        /// </summary>
        async Task<bool> DoActivityScan(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return false;

            if (DateTime.Now < NextActivityScan)
                return true;

            var devicenames = scheduleDevices.Select(dev => dev.Name.ToLower()).ToList();
            // With an empty device list no scan runs, and the next check is one interval away.
            if (devicenames.Count == 0)
            {
                NextActivityScan = DateTime.Now.Add(ActivityScanInterval);
                return true;
            }
            // Set before scanning, so a cancelled scan is retried 7 s later.
            NextActivityScan = DateTime.Now.Add(ActivityScanDuration);

            var activeDevices = await ScannedDevices(devicenames, token);

            if (activeDevices != null && !token.IsCancellationRequested)
            {
                foreach (var device in scheduleDevices)
                {
                    // Names are matched case-insensitively against Bluetooth.RealName of the
                    // advertising device.
                    if (!activeDevices.Exists(x => Bluetooth.RealName(x.Device).ToLower() == device.Name.ToLower()))
                    {
                        device.ConnectionStatus = DeviceConnectionStatus.OutOfRange;
                    }
                }

                NextActivityScan = DateTime.Now.Add(activeDevices.Count == 0 ? ActivityScanDuration : ActivityScanInterval * (activeDevices.Count < devicenames.Count ? 1 : 2));
            }

            await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations, token);
            return !token.IsCancellationRequested;
        }

        /// <summary>
        /// Scans up to ActivityScanDuration for one device, with no cancellation. If it is not
        /// found, the device is set to OutOfRange and LastScanInfo is stamped. If it is found, its
        /// broadcast data is assigned.
        /// </summary>
        async Task DoScanDevice(Device device)
        {

            var devicenames = new List<string> { device.Name.ToLower() };

            var activeDevices = await ScannedDevices(devicenames, CancellationToken.None);
            if (activeDevices != null )
            {
                var scanResult = activeDevices.FirstOrDefault(x => Bluetooth.RealName(x.Device).ToLower() == device.Name.ToLower());
                if (scanResult == null)
                {
                    device.ConnectionStatus = DeviceConnectionStatus.OutOfRange;
                    device.LastScanInfo = DateTime.Now;
                }
                else
                {
                    Bluetooth.AssignBroadcastData(device, scanResult);
                }
            }
        }


        /// <summary>
        /// Until the 53 s budget or the pass token runs out, it recomputes read tasks for every
        /// device and runs all tasks of one device. That device is the one whose best task has the
        /// lowest Priority value, with ties going to the lower ConnectTicks. Example: A's best task
        /// has value 2 and 500 ticks, and B's has value 2 and 200 ticks, so B goes first.
        /// </summary>
        async Task<bool> DoRoutineTasks(CancellationToken token)
        {
            var timeouttoken = new CancellationTokenSource(ActivityScanInterval - ActivityScanDuration).Token;
            CancellationToken cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, timeouttoken).Token;
            while (!cancellation.IsCancellationRequested)
            {
                var opendevices = scheduleDevices.TakeWhile(_ => !cancellation.IsCancellationRequested);
                // Devices with no read tasks are dropped. Device keys must be distinct, or
                // ToDictionary throws.
                Dictionary<Device, List<BLETask>> deviceTasks = opendevices.ToDictionary(dev => dev, dev => Bluetooth.GetReadTasks(dev)).Where(d => d.Value.Count > 0).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                Device routineDevice = deviceTasks.Select(t => new KeyValuePair<Device, BLETask>(t.Key, t.Value.OrderBy(x => x.Priority).FirstOrDefault()))
                    .Where(kvp => kvp.Value != null)
                    .OrderBy(kvp => kvp.Value.Priority).ThenBy(kvp => kvp.Key.ConnectTicks).FirstOrDefault().Key;
                if (routineDevice == null || cancellation.IsCancellationRequested)
                    break;
                // This gets the pass token, not the budget token, so the 53 s budget is checked
                // only between devices and never aborts a device's tasks.
                await ExecuteTasks(routineDevice, deviceTasks[routineDevice], token);
                await Task.Delay(50);
            }
            // An expired budget also returns false, so the loop skips its delay and starts the
            // next pass at once.
            return !cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// The lowest-Priority task picks the branch. Read batches every Read task in the list into
        /// one read, Write runs only that task, and ControlledRead and StreamRead run each task of
        /// that type with the same priority in turn. The device is always disconnected afterwards.
        /// A BLEException releases the device object and moves the next activity scan to at most 7
        /// s away.
        /// </summary>
        async Task ExecuteTasks(Device device, List<BLETask> tasks, CancellationToken token)
        {
            int cnt = 0;
            var task = tasks.OrderBy(t => t.Priority).FirstOrDefault();
            bool connect = task != null;
            if (connect)
            {
                connect = await Bluetooth.Connect(device, token);
            }
            if (connect)
            {
                try
                {
                    switch (task.Type)
                    {
                        case TaskType.Read:
                            {
                                // cnt is not read after this point.
                                var gattResults = await ReadCharacteristics(device.DeviceObject,
                                    tasks.Where(t => t.Type == TaskType.Read).TakeWhile(t => !token.IsCancellationRequested).Select(t => { cnt++; return t.Read; }).ToList(),
                                    token);
                                Bluetooth.AssignGattResults(device, gattResults);
                            }
                            break;
                        case TaskType.Write:
                            {
                                cnt++;
                                try
                                {
                                    var result = await WriteCharacteristic(device.DeviceObject, task.Write, task.Value, token);
                                    // afterWrite receives the write result. A throwing write
                                    // reports false and rethrows, and a BLEException from it is
                                    // handled by the catch below.
                                    task.AfterWrite?.Invoke(result);
                                }
                                catch (Exception ex)
                                {
                                    task.AfterWrite?.Invoke(false);
                                    throw;
                                }
                                // The read-back runs after any non-throwing write, whether the
                                // write result was true or false.
                                if (task.Read != Gatt.Empty)
                                {
                                    var gattResults = await ReadCharacteristics(device.DeviceObject, new List<Gatt> { task.Read }, token);
                                    Bluetooth.AssignGattResults(device, gattResults);
                                }
                            }
                            break;
                        case TaskType.ControlledRead:
                            {
                                JobPriority priority = task.Priority;
                                foreach (var logTask in tasks.Where(t => t.Type == TaskType.ControlledRead && t.Priority == priority))
                                {
                                    if (token.IsCancellationRequested)
                                        break;
                                    cnt++;
                                    bool result = await ReadDataLog(device.DeviceObject, logTask, token);
                                    if (result)
                                    {
                                        Bluetooth.AssignDataLog(device, logTask.DataLogger);
                                    }
                                }
                            }
                            break;
                        case TaskType.StreamRead:
                            {
                                JobPriority priority = task.Priority;
                                foreach (var logTask in tasks.Where(t => t.Type == TaskType.StreamRead && t.Priority == priority))
                                {
                                    if (token.IsCancellationRequested)
                                        break;
                                    cnt++;
                                    bool result = await ReadPartialDataLog(device.DeviceObject, logTask, token);
                                    if (result)
                                    {
                                        Bluetooth.AssignPartialLog(device, logTask.PartialLogger);
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Bluetooth.BLEException bex)
                {
                    Bluetooth.ReleseDevObject(device);
                    var after = DateTime.Now.Add(ActivityScanDuration);
                    if (NextActivityScan > after)
                        NextActivityScan = after;
                }
                finally
                {
                    Bluetooth.Disconnect(device);
                }
            }
        }

        /// <summary>
        /// Returns 3 s whenever a connectable device has priority tasks, any read task is pending,
        /// a device's next read is overdue, or the activity scan is due. Otherwise it waits until
        /// the earlier of the next read and the next scan, but at least 4 s. Example: 25 s to a
        /// read and 40.5 s to a scan give 25 s, and 2 s to a read gives 4 s.
        /// </summary>
        TimeSpan CalculateDelay()
        {
            // DefaultIfEmpty keeps Sum and Min working on an empty list by treating its single
            // null as 0 tasks or int.MaxValue seconds.
            if (scheduleDevices.DefaultIfEmpty().Where(dev => dev != null && dev.CanConnect()).DefaultIfEmpty().Sum(dev => dev == null ? 0 : dev.PriorityTasksCount()) > 0)
                return TimeSpan.FromSeconds(3);

            int readCount = scheduleDevices.DefaultIfEmpty().Sum(dev => dev == null ? 0 : Bluetooth.GetReadTasks(dev).Count);

            if (readCount > 0)
                return TimeSpan.FromSeconds(3);

            var nextAt = scheduleDevices.DefaultIfEmpty().Min(dev => dev == null ? int.MaxValue : dev.GetSecondsTillRead());
            if (nextAt < 0)
                return TimeSpan.FromSeconds(3);

            var activityWait = (NextActivityScan - DateTime.Now).TotalSeconds;
            if (activityWait < 0)
                return TimeSpan.FromSeconds(3);

            // With an empty list nextAt is int.MaxValue, so the delay is the time to the next
            // activity scan. For example, 50 s remaining gives 50 s.
            return TimeSpan.FromSeconds(Math.Max(4, Math.Min(nextAt, activityWait)));
        }

        /// <summary>
        /// Adds one holder to the count. A CountdownEvent at zero is set and refuses TryAddCount,
        /// so in that case Reset(1) restarts the count at one.
        /// </summary>
        bool GetAdapter(CancellationToken token)
        {
            lock (adapterLock)
            {
                if (adapterLock.CurrentCount != 0)
                    adapterLock.TryAddCount(1);
                else
                    adapterLock.Reset(1);
                return true;
            }
        }

        /// <summary>
        /// Fails when the count is zero, so it can only join a hold someone already has. The
        /// reEntrance path in ReadCharacteristics relies on the caller's GetAdapter.
        /// </summary>
        bool IncrementAdapter()
        {
            lock (adapterLock)
            {
                if (!adapterLock.TryAddCount(1))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Signal throws InvalidOperationException when the count is already zero, so each release
        /// must match an earlier successful take.
        /// </summary>
        private void ReleaseAdapter()
        {
            lock (adapterLock)
            {
                adapterLock.Signal();
            }
        }

        /// <summary>
        /// Disposing the subscription stops the scan, and the release matches the GetAdapter of
        /// DoStartDiscoveryScan. Completing endDiscovery ends CurrentTask, so SetMode's await
        /// returns. The method is also run when the scan stream completes.
        /// </summary>
        private void DoStopDiscoveryScan()
        {
            if (discoveryScanDispose != null)
            {
                discoveryScanDispose?.Dispose();
                discoveryScanDispose = null;
                ReleaseAdapter();
            }
            if (endDiscovery != null)
            {
                endDiscovery.TrySetResult(null);
                endDiscovery = null;
            }
        }

        /// <summary>
        /// The subscription is made on the thread pool, so discoveryScanDispose is assigned after
        /// this method returns, while endDiscovery and CurrentTask are assigned before it does.
        /// Only results that pass Bluetooth.IsSAFDevice are forwarded, each on its own thread-pool
        /// task, so OnScanResult can run concurrently.
        /// </summary>
        private void DoStartDiscoveryScan()
        {
            Task.Run(() =>
            {
                if (!GetAdapter(CancellationToken.None))
                    return;

                discoveryScanDispose = CrossBleAdapter.Current
                                    .ScanExtra()
                                    .Where(x => Bluetooth.IsSAFDevice(x))
                                    .Subscribe((scanResult) =>
                                    {
                                        Task.Run(() =>
                                        {
                                            OnScanResult?.Invoke(scanResult);
                                        });
                                    },
                                    () =>
                                    {
                                        DoStopDiscoveryScan();
                                    });
            });
            endDiscovery = new TaskCompletionSource<Object>();
            CurrentTask = Task.Run(async () =>
            {
                return await endDiscovery.Task;
            });
        }

        /// <summary>
        /// Only stores the callback. The scan itself starts when the mode becomes Discovery while
        /// the service is in the foreground.
        /// </summary>
        public void StartDiscoveryScan(Action<IScanResult> onScanResult)
        {
            OnScanResult = onScanResult;
        }

        /// <summary>
        /// Pause, resume and stop map to the modes Pause, Discovery and Sleep, keeping the current
        /// foreground flag.
        /// </summary>
        public void PauseDiscoveryScan()
        {
            SetMode(ServiceMode.Pause, IsForeground);
        }

        public void ResumeDiscoveryScan()
        {
            SetMode(ServiceMode.Discovery, IsForeground);
        }

        public void StopDiscoveryScan()
        {
            SetMode(ServiceMode.Sleep, IsForeground);
        }

        /// <summary>
        /// Scans until ActivityScanDuration elapses, every name has been seen, or the token is
        /// cancelled, and returns the first result per device name. A new match's broadcast data is
        /// also assigned to listed devices with the same name. Example: with names a and b, seeing
        /// a keeps scanning, and seeing b makes the count 2 of 2 and ends the scan early.
        /// </summary>
        private async Task<List<IScanResult>> ScannedDevices(List<string> devicenames, CancellationToken token)
        {
            List<IScanResult> activeDevices = new List<IScanResult>();
            if (!GetAdapter(token))
                return null;

            IDisposable scanDispose = null;
            try
            {
                var scantcs = new TaskCompletionSource<bool>();
                var scanTimer = Task.Delay(ActivityScanDuration, token);

                scanDispose = CrossBleAdapter.Current
                                    .ScanExtra()
                                    .Do(_ =>
                                    {
                                        if (token.IsCancellationRequested)
                                        {
                                            scantcs.TrySetResult(true);
                                        }
                                    })
                                    .Where(x => Bluetooth.IsSAFDevice(x) && devicenames.Contains(Bluetooth.RealName(x.Device).ToLower()))
                                    .Subscribe((scanResult) =>
                                    {
                                        try
                                        {
                                            // Results are deduplicated by the advertised name,
                                            // while matching uses Bluetooth.RealName.
                                            var idx = activeDevices.FindIndex(x => x.Device.Name == scanResult.Device.Name);
                                            if (idx == -1)
                                            {
                                                activeDevices.Add(scanResult);
                                                Task.Run(() =>
                                                {
                                                    foreach (var device in scheduleDevices.Where(dev => dev.Name.ToLower() == Bluetooth.RealName(scanResult.Device).ToLower()))
                                                    {
                                                        Bluetooth.AssignBroadcastData(device, scanResult);
                                                    }
                                                });
                                            }

                                            if (activeDevices.Count == devicenames.Count)
                                            {
                                                scantcs.TrySetResult(true);
                                            }
                                        }
                                        catch (TaskCanceledException ex)
                                        {
                                            scantcs.TrySetResult(true);
                                        }
                                        catch (Exception ex)
                                        {
                                            scantcs.TrySetException(ex);
                                        }
                                    },
                                    (Exception ex) =>
                                    {
                                        scantcs.TrySetException(ex);
                                    });

                // WhenAny returns when either task finishes and does not throw, even if scantcs
                // faulted or the timer was cancelled.
                await Task.WhenAny(scantcs.Task, scanTimer);
            }
            catch (TimeoutException ex) { }
            catch (TaskCanceledException ex)
            {
                var why = token.IsCancellationRequested ? "service" : "timer";
            }
            catch (Exception ex)
            {
                AppLogger.LogError(ex);
            }
            finally
            {
                // The scan is disposed before the adapter hold is released.
                scanDispose?.Dispose();
                ReleaseAdapter();
            }
            return activeDevices;
        }


        /// <summary>
        /// Sends a pairing request and ignores its result and failures. It then retries, for up to
        /// 30 s of attempt time, a connect with a service refresh and a read of the status
        /// characteristic; any result counts as paired. Time spent waiting while the app is in the
        /// background and the pauses between attempts are not counted toward the 30 s.
        /// </summary>
        public async Task<bool> Pair(Device device, IProgressDialog progress)
        {
            bool pairing = false;

            //
            // Pair...
            //
            try
            {
                var result = await device.DeviceObject.PairingRequest().GetAwaiter();
            }
            catch (Exception ex)
            {
            }

            double progressRange = 90;
            int timeout = 30;
            double elapsed = 0;
            int attempts = 0;
            while (elapsed < timeout)
            {
                //
                // Wait for dashboard to load
                //
                if (!App.IsForeground)
                {
                    await Task.Delay(2000);
                    continue;
                }

                attempts++;
                DateTime start = DateTime.Now;
                try
                {
                    device.BluetoothServiceRefreshRequired = true;
                    if (await Bluetooth.Connect(device, CancellationToken.None))
                    {
                        try
                        {
                            var gattResultL = await ReadCharacteristics(device.DeviceObject, new List<Gatt> { new Gatt(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_STATUS) }, CancellationToken.None);
                            if (gattResultL.Count > 0)
                            {
                                pairing = true;
                                // With unknown firmware, the firmware revision is read as well
                                // before the results are assigned.
                                if (device.Firmware == Constants.UnknownFirmware)
                                {
                                    gattResultL = await ReadCharacteristics(device.DeviceObject, new List<Gatt> { new Gatt(Bluetooth.DEVICE_INFORMATION_SERVICE, Bluetooth.DEVICE_INFORMATION_FIRMWARE_REVISION) }, CancellationToken.None);
                                }
                                Bluetooth.AssignGattResults(device, gattResultL);
                                break;
                            }
                        }
                        finally
                        {
                            Bluetooth.Disconnect(device);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                // Progress scales to at most 90%. Example: attempts of 12 s give 36% after the
                // first, and after the third the elapsed time of 36 s is clamped to 30, which
                // shows 90% and ends the loop.
                elapsed += (DateTime.Now - start).TotalSeconds;
                if (elapsed > timeout)
                    elapsed = timeout;
                if (progress != null)
                    progress.PercentComplete = (int)(elapsed / timeout * progressRange);

                await Task.Delay(CrossBleAdapter.AndroidConfiguration.PauseBetweenInvocations);
            }
            var props = new Dictionary<string, string>
            {
                { "success", pairing.ToString() },
                { "duration", elapsed.ToString() },
            };
            // Logs the outcome and the accumulated attempt seconds, whether pairing succeeded or
            // not.
            AppLogger.LogEvent(new LoggerEvent(LoggerEventType.DevicePair, props));
            return pairing;
        }

        /// <summary>
        /// Queues a write to the command characteristic whose payload is the prefix plus the value
        /// cast to one byte. The pulse then wakes the loop so a new pass begins. The same pattern
        /// is used by the interval, range and open-characteristic setters below.
        /// </summary>
        public void SetBuzzerType(Device device, BuzzerStatus status, Action<bool> afterWrite = null)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdBuzzerStatus.Append((byte)status).ToArray(), typeof(BuzzerStatus), Bluetooth.DRARORO_STATUS, afterWrite, "SetBuzzerType"));
            PulseScheduler();
        }

        public void SetMeasurementInterval(Device device, RefreshInterval interval, Action<bool> afterWrite = null)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdMeasurementInterval.Append((byte)interval).ToArray(), typeof(RefreshInterval), Bluetooth.DRARORO_DATA_LOG_INTERVAL, afterWrite, "SetMeasurementInterval"));
            PulseScheduler();
        }

        public void SetCo2Mode(Device device, Co2LevelIndication mode, Action<bool> afterWrite = null)
        {
            // Devices that support it also get a read of the measurement time at RoutineHigh
            // queued before the mode command.
            if (device.SupportLastMeasurementTime)
            {
                device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_MEASUREMENT_TIME, JobPriority.RoutineHigh, "SetCo2Mode"));
            }
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdCo2Mode.Append((byte)mode).ToArray(), typeof(Co2LevelIndication), Bluetooth.DRARORO_STATUS, afterWrite, "SetCo2Mode"));
            PulseScheduler();
        }

        /// <summary>
        /// For Custom and ReverseCustom, zones needs at least four entries, and a null array throws
        /// NullReferenceException. Each zone is packed as its two low-order bytes in BitConverter
        /// order; for example, 1000 (0x03E8) gives E8 03 on a little-endian device, and values
        /// above 65535 lose their upper bytes. Standard sends the prefix alone, and any other mode
        /// sends an empty payload.
        /// </summary>
        public void SetCo2Mode(Device device, Co2LevelIndication mode, uint[] zones = null, Action<bool> afterWrite = null)
        {
            byte[] concat = new byte[0];
            switch (mode)
            {                
                case Co2LevelIndication.Custom:
                case Co2LevelIndication.ReverseCustom:
                    byte[] z0 = System.BitConverter.GetBytes(zones[0]);
                    byte[] z1 = System.BitConverter.GetBytes(zones[1]);
                    byte[] z2 = System.BitConverter.GetBytes(zones[2]);
                    byte[] z3 = System.BitConverter.GetBytes(zones[3]);
                    byte[] zarray = new byte[]
                    {
                        z0[0],        z0[1],
                        z1[0],        z1[1],
                        z2[0],        z2[1],
                        z3[0],        z3[1],
                    };
                    concat = cmdCo2Custom.Concat(zarray).ToArray();
                    break;
                case Co2LevelIndication.Standard:
                    concat = cmdCo2Standard.Concat(concat).ToArray();
                    break;
            }
            // A read of the open-measurements characteristic is queued at RoutineHigh before the
            // mode write.
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_OPEN_MEASUREMENTS, JobPriority.RoutineHigh, "SetCo2Mode"));
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, concat, typeof(Co2LevelIndication), Bluetooth.DRARORO_STATUS, afterWrite, "SetCo2Mode"));
            PulseScheduler();
        }

        public void SetBLERange(Device device, BLERange mode, Action<bool> afterWrite = null)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdBLERange.Append((byte)mode).ToArray(), typeof(BLERange), Bluetooth.DRARORO_STATUS, afterWrite, "SetBLERange"));
            PulseScheduler();
        }

        public void SetOpenChar(Device device, OpenCharacteristic mode, Action<bool> afterWrite = null)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdOpenChar.Append((byte)mode).ToArray(), typeof(OpenCharacteristic), Bluetooth.DRARORO_STATUS, afterWrite, "SetOpenChar"));
            PulseScheduler();
        }

        /// <summary>
        /// Appends the current UTC seconds since the Unix epoch as an 8-byte ulong in BitConverter
        /// order to the start prefix.
        /// </summary>
        public void StartCalibration(Device device)
        {
            var secondsSinceEpoch = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var bytes = System.BitConverter.GetBytes(secondsSinceEpoch);

            device.AddOrReplaceTask(new BLETask(
                Bluetooth.DRARORO_SERVICE,
                Bluetooth.DRARORO_COMMAND,
                cmdStartCalibration.Concat(bytes).ToArray(),
                null,
                Bluetooth.DRARORO_STATUS,
                null,
                "StartCalibration"));
            PulseScheduler();
        }

        /// <summary>
        /// Sends the bare stop prefix with no argument and no completion callback.
        /// </summary>
        public void StopCalibration(Device device)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_COMMAND, cmdStopCalibration, null, Bluetooth.DRARORO_STATUS, null, "StopCalibration"));
            PulseScheduler();
        }

        /// <summary>
        /// This and the two update methods below each queue a read of one characteristic at
        /// UserHigh priority and pulse the scheduler.
        /// </summary>
        public void UpdateStatus(Device device)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_STATUS, JobPriority.UserHigh, "UpdateStatus"));
            PulseScheduler();
        }

        public void UpdateSerial(Device device)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DEVICE_INFORMATION_SERVICE, Bluetooth.DEVICE_INFORMATION_SERIAL_NUMBER, JobPriority.UserHigh, "UpdateSerial"));
            PulseScheduler();
        }

        public void UpdateCalibrationDate(Device device)
        {
            device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_CO2_CALIBRATION_DATE, JobPriority.UserHigh, "UpdateCalibrationDate"));
            PulseScheduler();
        }

        /// <summary>
        /// Firmware at least 0.4.1 gets a PartialDataLog reader on the V2 log characteristic. Older
        /// firmware gets a FullDataLog built with the device's measurement interval, and only that
        /// reader receives onProgressChanged.
        /// </summary>
        public void LoadDataLog(Device device, MeasurementType measurement, Action<float> onProgressChanged = null)
        {
            if (Extensions.AtLeast(device.Firmware, "0.4.1"))
            {
                device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_DATA_LOG_V2, Bluetooth.DRARORO_COMMAND, new PartialDataLog(MeasurementConverterFactory.Get(measurement), 1), JobPriority.UserAverage, "LoadDataLog"));
            }
            else
            {
                ILogDataProvider logger = new FullDataLog(MeasurementConverterFactory.Get(measurement), device.MeasurementInterval, onProgressChanged);
                device.AddOrReplaceTask(new BLETask(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_DATA_LOG, Bluetooth.DRARORO_COMMAND, logger, JobPriority.UserAverage, "LoadDataLog"));
            }
            PulseScheduler();
        }

        /// <summary>
        /// SetMode switches only after stopping the current work, so poll every 500 ms until Mode
        /// reads Pause, for at most 10 s.
        /// </summary>
        public async Task Pause()
        {
            // Captured before the switch so Resume can return to it. Calling Pause twice stores
            // Pause itself.
            savedMode = Mode;
            SetMode(ServiceMode.Pause, IsForeground);
            // When the 10 s run out, the method returns normally even if Mode never reached Pause.
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
            await Task.Run(async () =>
            {
                while (Mode != ServiceMode.Pause && !timeout.IsCancellationRequested)
                    await Task.Delay(500);
            }, timeout);
        }

        public void Resume()
        {
            SetMode(savedMode, IsForeground);
        }

        /// <summary>
        /// Switches to Scan so schedule or discovery work stops, waits up to 10 s for the switch,
        /// runs one scan, and always restores the earlier mode. Restoring Schedule starts a new
        /// loop because stopping reset the running flag.
        /// </summary>
        async public Task ScanDevice(Device device)
        {
            var currMode = Mode;
            SetMode(ServiceMode.Scan, IsForeground);
            try
            {
                var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
                await Task.Run(async () =>
                {
                    while (Mode != ServiceMode.Scan && !timeout.IsCancellationRequested)
                        await Task.Delay(500);
                }, timeout);

                await DoScanDevice(device);
            }
            finally
            {
                SetMode(currMode, IsForeground);
            }
        }

    }
}
