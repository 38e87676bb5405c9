// Stand-in for the phone platform's part: what Xamarin.Forms' Android platform (Forms.Init and the
// activity) gives the shared code: the main thread, the platform services, the device info, the
// system resources, and the app's platform services (status bar, toast). A console, not a phone.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ExampleHost;

/// <summary>
/// Shares one lock, gate, across Init, Say and the capture calls. Init is made idempotent by
/// checking Main under that lock, and a concurrent second caller waits until every service is
/// registered.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Screen is in scaled units and Density converts it to pixels: 400 × 2.625 = 1050 and 800 ×
    /// 2.625 = 2100, the values ConsoleDeviceInfo reports.
    /// </summary>
    public static readonly Rectangle Screen = new Rectangle(0, 0, 400, 800);
    public const double Density = 2.625;
    static readonly object gate = new object();
    static StringBuilder capture;

    public static MainThread Main { get; private set; }

    // Sets up what Forms.Init would; safe to call more than once.
    public static void Init()
    {
        lock (gate)
        {
            if (Main != null)
                return;
            Main = new MainThread();
            // Main is passed in, so IsInvokeRequired and BeginInvokeOnMainThread both refer to the
            // same loop thread.
            Device.PlatformServices = new PlatformServices(Main);
            Device.Info = new ConsoleDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<ZalsaRio.Services.IStatusBarStyleManager>(new StatusBar());
            DependencyService.RegisterSingleton<ZalsaRio.Services.UIAddons.Toast>(new ConsoleToast());
        }
    }

    // The host's own output: printed, and also collected while Host.Run runs a command.
    public static void Say(string text)
    {
        lock (gate)
        {
            Console.Out.WriteLine(text);
            // Capture is null outside a capture, and the null-conditional call then skips
            // collecting the text.
            capture?.AppendLine(text);
        }
    }

    /// <summary>
    /// Each start replaces any earlier buffer and returns it to the caller. StopCapture only clears
    /// the field, so later Say calls print without collecting.
    /// </summary>
    internal static StringBuilder StartCapture() { lock (gate) return capture = new StringBuilder(); }
    internal static void StopCapture() { lock (gate) capture = null; }
}

// The UI thread: one thread running posted actions in order, also as the SynchronizationContext
// so that the app's awaits on the UI thread come back to it.
public sealed class MainThread : SynchronizationContext
{
    /// <summary>
    /// This is an unbounded queue drained by one thread, so actions run in the order they were
    /// added.
    /// </summary>
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    readonly Thread thread;

    public MainThread()
    {
        // As a background thread it does not keep the process alive once Main returns.
        thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == thread;
    public void BeginInvoke(Action action) => queue.Add(action);
    /// <summary>
    /// Post queues the callback and returns at once. Send waits through Invoke, which runs the
    /// callback inline when already on the loop thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
    /// <summary>
    /// Copies are this same instance, so they all share one queue and thread.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    // Runs func on the UI thread and waits for it (at most timeout, default 30 s).
    public T Invoke<T>(Func<T> func, TimeSpan? timeout = null)
    {
        // This call runs inline because it comes from the loop thread itself. Queuing it and
        // waiting would block the only thread that could run it.
        if (IsCurrent)
            return func();
        // RunContinuationsAsynchronously stops SetResult from running the waiter's continuations
        // on the loop thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception e) { done.SetException(e); }
        });
        // On timeout the queued action is not removed and may still run later. An exception thrown
        // by func surfaces from Wait wrapped in an AggregateException.
        if (!done.Task.Wait(timeout ?? TimeSpan.FromSeconds(30)))
            throw new TimeoutException("the main thread is busy");
        return done.Task.Result;
    }

    /// <summary>
    /// The action is wrapped as a Func returning 0, so it shares the generic path's inline check
    /// and timeout.
    /// </summary>
    public void Invoke(Action action, TimeSpan? timeout = null) => Invoke(() => { action(); return 0; }, timeout);

    void Loop()
    {
        // With this context set, awaits begun on the loop thread resume through Post, that is,
        // back on this queue.
        SetSynchronizationContext(this);
        foreach (var action in queue.GetConsumingEnumerable())
        {
            // An exception is printed and the loop moves to the next action. Invoke's actions
            // catch their own, so this catches only BeginInvoke and Post work.
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine("host: exception on the main thread: " + e); }
        }
    }
}

class PlatformServices : IPlatformServices
{
    readonly MainThread main;
    public PlatformServices(MainThread main) { this.main = main; }

    public bool IsInvokeRequired => !main.IsCurrent;
    public string RuntimePlatform => Device.Android;
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public void BeginInvokeOnMainThread(Action action) => main.BeginInvoke(action);
    public Ticker CreateTicker() => new ConsoleTicker();
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public string GetHash(string input) => GetMD5Hash(input);
    /// <summary>
    /// MD5 of the UTF-8 bytes is returned as 32 lowercase hex characters, and GetHash gives the
    /// same result.
    /// </summary>
    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    public Color GetNamedColor(string name) => Color.Default;
    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this host");
    public void OpenUriAction(Uri uri) => Platform.Say("open uri: " + uri);
    public void QuitApplication() { Platform.Say("host: the app asked to quit"); Host.QuitRequested = true; }

    /// <summary>
    /// Only file URIs are opened; any other URI returns a faulted task instead of throwing.
    /// </summary>
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
        uri.IsFile ? Task.FromResult<Stream>(File.OpenRead(uri.LocalPath))
                   : Task.FromException<Stream>(new NotSupportedException("no network on this host: " + uri));

    // Android's text sizes in dp.
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
        NamedSize.Caption => 12, _ => 14,
    };

    // Runs callback on the UI thread every interval while it returns true.
    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        // The timer is declared before it is assigned so the lambda can capture it. Each tick is
        // one-shot and is re-armed only after the callback returns true, so callbacks never
        // overlap and the next one comes an interval after the previous one ends.
        Timer timer = null;
        timer = new Timer(_ => main.BeginInvoke(() =>
        {
            if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
            else timer.Dispose();
        }), null, interval, Timeout.InfiniteTimeSpan);
    }

    // A plausible native size: a character is about half its font size wide.
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
    {
        // For example, "Hello" at font 14 is 5 × 14 × 0.55 = 38.5 wide and 14 × 1.4 = 19.6 tall. A
        // 100-wide line under a 40 constraint becomes 1 + floor(2.5) = 3 lines, 40 wide and 58.8
        // tall.
        Size Text(string text, double font, double minWidth)
        {
            // Null text counts as one empty line, giving zero width and one line of height.
            var lines = (text ?? "").Split('\n');
            double width = lines.Max(l => l.Length) * font * 0.55, count = lines.Length;
            if (widthConstraint > 0 && width > widthConstraint)
                (count, width) = (count + Math.Floor(width / widthConstraint), widthConstraint);
            return new Size(Math.Max(width, minWidth), count * font * 1.4);
        }
        // Button adds 32 × 24 padding, and Entry falls back to its placeholder, is at least 200
        // wide and adds 24 in height. Other views get a fixed size, and any unlisted type gets 40
        // × 40.
        Size size = view switch
        {
            Label l => Text(l.FormattedText?.ToString() ?? l.Text, l.FontSize, 0),
            Button b => Text(b.Text, b.FontSize, 0) + new Size(32, 24),
            Entry e => Text(e.Text ?? e.Placeholder, e.FontSize, 200) + new Size(0, 24),
            Switch => new Size(51, 31),
            Image => new Size(24, 24),
            _ => new Size(40, 40),
        };
        // The same size is used as both the request and the minimum.
        return new SizeRequest(size, size);
    }
}

class ConsoleTicker : Ticker
{
    Timer timer;
    /// <summary>
    /// Fires every 16 ms and posts SendSignals(-1) to the main thread through Device.
    /// </summary>
    protected override void EnableTimer() => timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals(-1)), null, 16, 16);
    protected override void DisableTimer() { timer?.Dispose(); timer = null; }
}

class ConsoleDeviceInfo : DeviceInfo
{
    public override Size PixelScreenSize => new Size(Platform.Screen.Width * Platform.Density, Platform.Screen.Height * Platform.Density);
    public override Size ScaledScreenSize => Platform.Screen.Size;
    public override double ScalingFactor => Platform.Density;
}

class SystemResources : ISystemResourcesProvider
{
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}

// The platform's side of the app's services.
class StatusBar : ZalsaRio.Services.IStatusBarStyleManager
{
    /// <summary>
    /// These do nothing, since the console has no status bar.
    /// </summary>
    public void HideStatusBar() { }
    public void ShowStatusBar() { }
    public void SetStatusBarColor(Color color) { }
}

class ConsoleToast : ZalsaRio.Services.UIAddons.Toast
{
    /// <summary>
    /// Goes through Platform.Say, so toasts are also collected while a command's output is being
    /// captured.
    /// </summary>
    public void Show(string message, string kind) => Platform.Say($"toast: {kind}: {message}");
}
