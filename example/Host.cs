// Stand-in for the phone platform's part: the screen, the dialogs and the user's fingers. Starts
// the app, makes its top page appear, shows pages as text, answers alerts and action sheets from
// the keyboard, and turns commands into taps, text, toggles and gestures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Acr.UserDialogs;
using Microcharts.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ExampleHost;

/// <summary>
/// All of the host's state is static, so one app runs per process at a time. Each Start replaces
/// the app and clears the shown pages and dialogs, while the dialog subscriptions and the watcher
/// timer made on the first Start remain.
/// </summary>
public static class Host
{
    /// <summary>
    /// Printed after any line that Command cannot parse, so the user sees the accepted forms.
    /// </summary>
    public const string Help = "commands: tap <text> | enter <placeholder or label> = <text> | toggle <label> | "
        + "pan <dx> <dy> | pinch <scale> | doubletap | back | sleep | resume | wait <seconds> | show | quit";

    public static Application App { get; private set; }
    public static bool QuitRequested { get; internal set; }
    public static int SettleMilliseconds { get; set; } = 250; // for a command's effects, before the page is shown

    /// <summary>
    /// The root and leaf pages that were last sent Appearing. Refresh compares the live stacks with
    /// them, so Appearing and Disappearing go out once per change rather than on every refresh.
    /// </summary>
    static Page shownRoot, shownLeaf;
    /// <summary>
    /// Alerts, action sheets and prompts that wait for an answer, oldest first; the first one takes
    /// the next input line. It is locked because the subscriptions add to it on the thread that
    /// raised the signal, while Run reads it on the caller's thread.
    /// </summary>
    static readonly List<Dialog> dialogs = new List<Dialog>();
    /// <summary>
    /// The dialog whose question was last printed, so AskDialog prints each question once however
    /// often it is called.
    /// </summary>
    static Dialog askedDialog;
    static readonly object subscriber = new object();
    /// <summary>
    /// Created on the first Start and kept; every 100 ms it posts Refresh to the UI thread.
    /// </summary>
    static Timer watcher;
    /// <summary>
    /// running counts the Run calls in progress, which lets AddDialog hold back a question until a
    /// command's output is done; charts numbers the PNG files so each render writes a new one.
    /// </summary>
    static int running, charts;
    static bool drawing; // only a render draws charts

    // The page the user sees: the top of the modal stack or of the navigation stack.
    public static Page CurrentPage => Platform.Main.Invoke(() => { Refresh(); return shownLeaf; });

    // Creates the app on the UI thread, starts it and makes its main page appear.
    public static Application Start(Func<Application> create)
    {
        Platform.Init();
        Platform.Main.Invoke(() =>
        {
            // App is null only before the first Start, so the MessagingCenter handlers are
            // registered once for the process, and every later app's dialogs reach the same queue.
            if (App == null)
                Subscribe();
            // Forgetting the previous app's pages makes Refresh treat the new main page as new. It
            // gets Appearing, and the old pages get no Disappearing.
            shownRoot = shownLeaf = null;
            // Dialogs the previous app left unanswered are dropped with it.
            lock (dialogs) { dialogs.Clear(); askedDialog = null; }
            QuitRequested = false;
            App = create();
            // OnStart runs before the first Refresh, so the app starts before its main page
            // appears.
            App.SendStart();
            Refresh();
        });
        // ??= keeps a single timer across restarts. Its ticks use BeginInvoke, so the timer thread
        // never blocks on the UI thread.
        watcher ??= new Timer(_ => Platform.Main.BeginInvoke(Refresh), null, 100, 100); // navigation from other threads
        return App;
    }

    // Runs one input line (a command, or the answer to the open dialog); returns what the host printed.
    public static string Run(string line)
    {
        // Everything Platform.Say prints from here until StopCapture in the finally block is what
        // Run returns, including a question printed there.
        var output = Platform.StartCapture();
        // While running is above zero, AddDialog leaves the printing to the finally block, so a
        // dialog raised by this command shows after the command's render rather than in the middle
        // of it.
        Interlocked.Increment(ref running);
        try
        {
            // A null line is treated as an empty one.
            line = (line ?? "").Trim();
            Dialog dialog;
            // While a dialog is open, every line except quit answers it instead of running as a
            // command. With an alert open, "tap Add sensor" is taken as the answer.
            lock (dialogs) dialog = dialogs.FirstOrDefault();
            // quit is checked first, so it works even with a dialog open. Empty lines and lines
            // starting with # do nothing, and only a command that Command understood is followed
            // by Settle and a render.
            if (line == "quit")
                Quit();
            else if (dialog != null)
                Answer(dialog, line);
            else if (line.Length > 0 && !line.StartsWith("#") && Command(line))
                Settle();
        }
        catch (Exception e)
        {
            // No exception leaves Run. An AggregateException, as a waited task throws, is
            // unwrapped to its inner exception so the message names the actual failure.
            Platform.Say("host: " + (e is AggregateException a ? a.InnerException : e).Message);
        }
        finally
        {
            Interlocked.Decrement(ref running);
            // AskDialog runs before StopCapture, so a question raised during the command is part
            // of the returned output.
            AskDialog();
            Platform.StopCapture();
        }
        return output.ToString();
    }

    // Prints the current page and the open dialog, if any.
    public static void Show()
    {
        Platform.Say(Render());
        AskDialog();
    }

    // The user leaves the app: it goes to sleep.
    public static void Quit()
    {
        QuitRequested = true;
        // Before the first Start there is no app to put to sleep, but the flag is still set.
        if (App != null)
            Platform.Main.Invoke(App.SendSleep);
    }

    static void Settle()
    {
        // The pause lets work that the command started, such as awaited navigation or background
        // loading, move on before the page is printed.
        Thread.Sleep(SettleMilliseconds);
        Platform.Say(Render());
    }

    static bool Command(string line)
    {
        // The verb is the first word, lowercased. rest is everything after the first space,
        // trimmed, and keeps its case for matching on-screen text.
        int space = line.IndexOf(' ');
        string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        // Each word of rest is parsed as an invariant-culture number, with NaN for a word that is
        // not one: "pan 10 -20" gives [10, -20] and "tap OK" gives [NaN].
        var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
        // True only for exactly count words that are all numbers. "pan 10" or "pan 10 x" therefore
        // fails the guard, falls to the null arm and prints the help.
        bool numbers(int count) => n.Length == count && !n.Any(double.IsNaN);
        Func<string> action = verb switch
        {
            "tap" => () => Tap(rest),
            "enter" => () => Enter(rest),
            "toggle" => () => Toggle(rest),
            "pan" when numbers(2) => () => Gesture<PanGestureRecognizer>(_ => true, (view, g) =>
            {
                // Through the controller interface the host calls the Send methods that a platform
                // renderer would call.
                IPanGestureController pan = g;
                pan.SendPanStarted(view, 1);
                // The five updates each carry the total distance so far: "pan 100 50" sends
                // (20,10), (40,20), and so on up to (100,50).
                for (int step = 1; step <= 5; step++)
                    pan.SendPan(view, n[0] * step / 5, n[1] * step / 5, 1);
                pan.SendPanCompleted(view, 1);
            }),
            "pinch" when numbers(1) && n[0] > 0 => () => Gesture<PinchGestureRecognizer>(_ => true, (view, g) =>
            {
                IPinchGestureController pinch = g;
                var origin = new Point(0.5, 0.5);
                pinch.SendPinchStarted(view, origin);
                for (int step = 1; step <= 5; step++)
                    pinch.SendPinch(view, Math.Pow(n[0], 0.2), origin); // each update is relative to the last
                pinch.SendPinchEnded(view);
            }),
            "doubletap" => () => Gesture<TapGestureRecognizer>(t => t.NumberOfTapsRequired == 2, (v, t) => t.SendTapped(v)),
            "back" => Back,
            "sleep" => () => { App.SendSleep(); return null; },
            "resume" => () => { App.SendResume(); return null; },
            "show" => () => null,
            "wait" when numbers(1) && n[0] >= 0 => () => { Thread.Sleep(TimeSpan.FromSeconds(n[0])); return null; },
            _ => null,
        };
        // Reached for an unknown verb, or for a verb whose numeric guard failed.
        if (action == null)
        {
            Platform.Say("host: not understood: " + line + "\n" + Help);
            return false;
        }
        // wait sleeps here, not on the UI thread, so that the app goes on meanwhile
        var message = verb == "wait" ? action() : Platform.Main.Invoke(() => { Refresh(); return action(); });
        if (message != null)
            Platform.Say(message);
        // True even when the action printed a refusal, so a render follows every understood
        // command.
        return true;
    }

    // ---- the screen

    // Makes a new top page appear (and the one leaving disappear) and gives it its size.
    static void Refresh()
    {
        // Nothing is shown until the app has a main page.
        if (App?.MainPage == null)
            return;
        var modals = App.NavigationProxy.ModalStack;
        // The top modal page covers MainPage, so it becomes the root while any modal page is
        // pushed.
        Page root = modals.Count > 0 ? modals[modals.Count - 1] : App.MainPage, leaf = root;
        // Descends through each container's current page, for example from a NavigationPage to the
        // page on top of its stack. It stops at a page that is not a container or has no current
        // page.
        while (leaf is IPageContainer<Page> container && container.CurrentPage != null)
            leaf = container.CurrentPage;
        // Runs on every refresh, even when nothing changed, so views added since the last refresh
        // get marked too.
        Enable(root);
        if (root == shownRoot && leaf == shownLeaf)
            return;
        Page oldRoot = shownRoot, oldLeaf = shownLeaf;
        shownRoot = root;
        shownLeaf = leaf;
        // The order is: the leaving leaf, then the leaving root, then the new root appears and is
        // laid out at screen size, then the new leaf. A push within the same navigation page
        // changes only the leaf, so the root gets no events.
        oldLeaf?.SendDisappearing();
        if (oldRoot != root)
        {
            oldRoot?.SendDisappearing();
            root.SendAppearing();
            root.Layout(Platform.Screen);
        }
        leaf.SendAppearing();
        // The leaf's layout is skipped when its bounds already equal the screen, for example when
        // root and leaf are the same page just laid out above.
        if (leaf.Bounds != Platform.Screen)
            leaf.Layout(Platform.Screen);
    }

    // What a renderer does for each element it draws.
    static void Enable(Element element)
    {
        if (element is VisualElement visual)
            visual.IsPlatformEnabled = true;
        // The children are copied first, so a change to them during the walk does not break the
        // enumeration.
        foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            Enable(child);
    }

    /// <summary>
    /// One visited element of the page. Text is what commands match against, trimmed. Line is the
    /// printed line with its indent, or null when nothing prints. List, Row and Cell are set for
    /// elements inside a list row, so a tap there can be reported as a row tap.
    /// </summary>
    class Item
    {
        public Element Element;
        public string Text, Line, Pad;
        public ListView List;
        public int Row;
        public Cell Cell;
    }

    // The current page as text: a header line, then a line per visible text, in tree order.
    public static string Render() => Platform.Main.Invoke(() =>
    {
        Refresh();
        if (shownLeaf == null)
            return "(no page)";
        // The header is "== " plus the page's type name, then its title in quotes when it has one,
        // and " (busy)" while IsBusy is set.
        var text = new StringBuilder("== " + shownLeaf.GetType().Name);
        text.AppendLine((string.IsNullOrEmpty(shownLeaf.Title) ? "" : $" \"{shownLeaf.Title}\"") + (shownLeaf.IsBusy ? " (busy)" : ""));
        // drawing is set only around this Collect and is reset in finally, so the Collect calls
        // made by tap, enter and toggle never write chart files.
        drawing = true;
        try
        {
            foreach (var item in Collect(shownLeaf).Where(i => i.Line != null))
                text.AppendLine(item.Line);
        }
        finally { drawing = false; }
        // A progress dialog covers the page, so it is listed last, with its percentage and, when
        // it can be cancelled, its cancel button in the same form that tap accepts.
        if (UserDialogs.Current is ProgressDialog progress)
            text.AppendLine($"progress dialog: {progress.Title} {progress.PercentComplete}%" + (progress.CanCancel ? $" [ {progress.CancelText} ]" : ""));
        // TrimEnd drops the newline after the last line.
        return text.ToString().TrimEnd();
    });

    static List<Item> Collect(Page page)
    {
        // Toolbar items come first, marked (toolbar), then the title view, then the content. A
        // page other than a ContentPage shows only the first two.
        var items = page.ToolbarItems.Select(t => new Item { Element = t, Text = t.Text, Line = $"[ {t.Text} ] (toolbar)" }).ToList();
        Walk(items, NavigationPage.GetTitleView(page), "");
        Walk(items, (page as ContentPage)?.Content, "");
        // Switch lines are written after the whole walk, because the label that names a switch may
        // come before or after it. Near prefers the closest label in the switch's row, with
        // earlier labels winning ties, and then falls back to the previous label on the page.
        for (int i = 0; i < items.Count; i++)
            if (items[i].Element is Switch s)
                items[i].Line = items[i].Pad + $"switch \"{Near(items, i, x => x.Element is Label && x.Text != null, false)?.Text}\": "
                    + (s.IsToggled ? "on" : "off") + (s.IsEnabled ? "" : " (disabled)");
        return items;
    }

    static void Walk(List<Item> items, Element e, string pad, ListView list = null, int row = -1, Cell cell = null)
    {
        // A hidden element is skipped together with everything under it, so nothing it holds can
        // be found or tapped.
        if (e == null || e is VisualElement { IsVisible: false })
            return;
        if (e is VisualElement visual)
            visual.IsPlatformEnabled = true;
        // Every element gets an Item, even one with no line, so Near and Tap can see its position
        // and ancestors. Text is what Find matches, and Line, indented by pad, is what Render
        // prints.
        void Add(string text, string line) =>
            items.Add(new Item { Element = e, Text = text?.Trim(), Line = line == null ? null : pad + line, Pad = pad, List = list, Row = row, Cell = cell });
        switch (e)
        {
            case Label label:
                // FormattedText wins over Text. The lines of a multi-line label are joined with "
                // / ", and a blank label prints nothing but still gets an Item.
                var t = label.FormattedText?.ToString() ?? label.Text;
                Add(t, string.IsNullOrWhiteSpace(t) ? null : t.Trim().Replace("\n", " / "));
                break;
            case Button b: Add(b.Text, $"[ {b.Text} ]" + (b.IsEnabled ? "" : " (disabled)")); break;
            // An entry's Text is its placeholder, so enter can find it by placeholder, while the
            // typed text appears only in its printed line.
            case Entry en: Add(en.Placeholder, $"[entry \"{en.Placeholder}\": {en.Text}]"); break;
            case Switch: Add(null, "switch"); break; // its line is made in Collect
            case ProgressBar p: Add(null, $"progress {Math.Round(p.Progress * 100)}%"); break;
            case ActivityIndicator a: Add(null, a.IsRunning ? "(working...)" : null); break;
            case ChartView chart: Add(null, drawing ? "chart: " + Draw(chart) : null); break;
            // A ViewCell passes on the row's indent and context, so the items of its view belong
            // to the same row.
            case ViewCell vc: Add(null, null); Walk(items, vc.View, pad, list, row, cell); break;
            case TextCell tc: Add(tc.Text, tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : " / " + tc.Detail)); break;
            case ListView lv:
                Add(null, null);
                // The header and footer are walked at the list's own indent, outside any row.
                Walk(items, lv.HeaderElement as View, pad, list, row, cell);
                var rows = ((ITemplatedItemsView<Cell>)lv).TemplatedItems; // the cells, from ItemTemplate
                for (int i = 0; i < rows.Count; i++)
                {
                    int first = items.Count;
                    // Each row is walked two spaces deeper, together with its list, index and
                    // cell. The row's first printed line then swaps those two spaces for "- ":
                    // with pad "", a row whose lines are "  Kitchen" and "  21 °C" prints "-
                    // Kitchen" and then "  21 °C".
                    Walk(items, rows[i], pad + "  ", lv, i, rows[i]);
                    var line = items.Skip(first).FirstOrDefault(x => x.Line != null);
                    if (line != null)
                        line.Line = pad + "- " + line.Line.Substring(pad.Length + 2);
                }
                Walk(items, lv.FooterElement as View, pad, list, row, cell);
                break;
            case Layout layout: // ContentView, Frame, ScrollView, StackLayout, Grid, ...
                Add(null, null);
                var children = ((ILayoutController)layout).Children.ToList();
                // FindLastIndex picks the last visible child placed with All flags over (0,0,1,1),
                // and every child before it is dropped. With [content, popup] and the popup
                // visible, only the popup is listed; with the popup hidden the index is -1, and
                // Max keeps every child.
                if (layout is AbsoluteLayout) // a shown popup filling the layout covers what lies under it
                    children = children.Skip(Math.Max(0, children.FindLastIndex(c => c is View { IsVisible: true } v && AbsoluteLayout.GetLayoutFlags(v) == AbsoluteLayoutFlags.All
                        && AbsoluteLayout.GetLayoutBounds(v) == new Rectangle(0, 0, 1, 1)))).ToList();
                foreach (var child in children)
                    Walk(items, child, pad, list, row, cell);
                break;
            default: Add(null, null); break; // images and the like: no text
        }
    }

    // Draws the chart as its renderer would, at the view's size in pixels, into a PNG file.
    static string Draw(ChartView view)
    {
        if (view.Chart == null)
            return "(empty)";
        // The process id and the counter make each file name unique per render and per process,
        // such as chart-4242-3.png for the third drawing.
        var path = Path.Combine(Path.GetTempPath(), "zalsario-example", $"chart-{Environment.ProcessId}-{++charts}.png");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The size in pixels is the laid-out size times the density. Before layout it falls
            // back to the screen width and a height of 300. At width 360 and density 3 the PNG is
            // 1080 pixels wide.
            view.SavePng(path, (int)((view.Width > 0 ? view.Width : Platform.Screen.Width) * Platform.Density),
                (int)((view.Height > 0 ? view.Height : 300) * Platform.Density));
            return path;
        }
        catch (Exception ex)
        {
            // A failure becomes the chart's line, so the rest of the page still renders.
            return "drawing failed: " + ex.Message;
        }
    }

    // ---- what the user means

    static Item Find(List<Item> items, string text, Func<Item, bool> kind) =>
        items.FirstOrDefault(i => kind(i) && i.Text == text)
        ?? items.FirstOrDefault(i => kind(i) && string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase));

    // The wanted item in the row of items[index] (its parent's, then grandparent's subtree),
    // nearest in order; else the next (or previous) one on the page.
    static Item Near(List<Item> items, int index, Func<Item, bool> wanted, bool after)
    {
        // The candidates are all other items that match, kept in page order.
        var found = Enumerable.Range(0, items.Count).Where(k => k != index && wanted(items[k])).ToList();
        Element row = items[index].Element.Parent;
        // The search widens from the item's parent to its grandparent and stops at a Page or
        // ListView, so a row is never the whole page or the whole list.
        for (int up = 0; up < 2 && row != null && !(row is Page || row is ListView); up++, row = row.Parent)
        {
            // The score is the distance times 2, plus 1 on the unwanted side. For index 5 with
            // after true, item 6 scores 2, item 4 scores 3 and item 7 scores 4: the closer item
            // wins, and the wanted side breaks ties.
            var inRow = found.Where(k => Inside(items[k].Element, row)).OrderBy(k => Math.Abs(k - index) * 2 + ((k > index) == after ? 0 : 1));
            if (inRow.Any())
                return items[inRow.First()];
        }
        // Outside the row, the first match after the item, or the last one before it, is taken
        // from the whole page; -1 means none and gives null.
        int other = after ? found.FirstOrDefault(k => k > index, -1) : found.LastOrDefault(k => k < index, -1);
        return other < 0 ? null : items[other];
    }

    static bool Inside(Element e, Element ancestor)
    {
        // The element itself counts as inside.
        for (; e != null; e = e.Parent)
            if (e == ancestor)
                return true;
        return false;
    }

    // ---- the user's actions, run on the UI thread; a returned text is printed

    static string Tap(string text)
    {
        // While a progress dialog is current, only its cancel text has an effect, and only when
        // Cancel returns true; any other tap is refused with a message.
        if (UserDialogs.Current is ProgressDialog progress) // it covers the page
            return string.Equals(progress.CancelText, text, StringComparison.OrdinalIgnoreCase) && progress.Cancel()
                ? null : $"host: the progress dialog \"{progress.Title}\" covers the page";
        var items = Collect(shownLeaf);
        // Input views are left out, so tapping an entry's placeholder text does not count.
        var hit = Find(items, text, i => i.Text != null && !(i.Element is InputView));
        if (hit == null)
            return $"host: nothing on the page shows \"{text}\"";
        if (hit.Element is ToolbarItem tool)
            ((IMenuItemController)tool).Activate();
        else if (hit.Element is Button button)
        {
            if (!button.IsEnabled)
                return $"host: \"{text}\" is disabled";
            button.SendClicked();
        }
        else
        {
            // Walks from the hit up towards the page. The nearest view with a single-tap
            // recognizer wins, so a recognizer inside a list row takes the tap before the row
            // itself does.
            for (Element e = hit.Element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(g => g.NumberOfTapsRequired == 1) is TapGestureRecognizer tap)
                {
                    if (!view.IsEnabled)
                        return $"host: \"{text}\" is disabled";
                    tap.SendTapped(view);
                    return null;
                }
                // Reaching the row's own cell reports a row tap to the ListView, which raises its
                // item-tapped event as a platform tap would.
                if (e == hit.Cell)
                {
                    hit.List.NotifyRowTapped(hit.Row, hit.Cell);
                    return null;
                }
            }
            return $"host: \"{text}\" does not react to taps";
        }
        return null;
    }

    static string Enter(string rest)
    {
        // The line is split at the first '=', so the text may itself contain '=': "enter Name =
        // a=b" enters "a=b".
        int eq = rest.IndexOf('=');
        if (eq < 0)
            return "host: use: enter <placeholder or label> = <text>";
        string key = rest.Substring(0, eq).Trim();
        var items = Collect(shownLeaf);
        // The placeholder is tried first. Failing that, the key is looked up as a label, and the
        // entry nearest after that label is used, within its row first and otherwise the next one
        // on the page.
        var hit = Find(items, key, i => i.Element is Entry);
        if (hit == null && Find(items, key, i => i.Element is Label) is Item label)
            hit = Near(items, items.IndexOf(label), i => i.Element is Entry, true);
        if (!(hit?.Element is Entry entry))
            return $"host: no entry for \"{key}\"";
        ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, rest.Substring(eq + 1).Trim());
        // The text is set the way a renderer sets it, and then Completed is raised, as when the
        // user finishes typing.
        entry.SendCompleted();
        return null;
    }

    static string Toggle(string text)
    {
        var items = Collect(shownLeaf);
        // A switch is named by its label. The nearest switch after that label, within its row
        // first, is flipped through the same renderer path as an entry.
        var hit = Find(items, text, i => i.Element is Label);
        if (hit == null || !(Near(items, items.IndexOf(hit), i => i.Element is Switch, true)?.Element is Switch s))
            return $"host: no switch for \"{text}\"";
        if (!s.IsEnabled)
            return $"host: the switch for \"{text}\" is disabled";
        ((IElementController)s).SetValueFromRenderer(Switch.IsToggledProperty, !s.IsToggled);
        return null;
    }

    // Hands the gesture to the first visible view with a matching recognizer.
    static string Gesture<T>(Func<T, bool> accept, Action<View, T> send) where T : class, IGestureRecognizer
    {
        // Only visible items are searched, in page order; the first view whose recognizer passes
        // accept receives the gesture.
        foreach (var item in Collect(shownLeaf))
            if (item.Element is View view && view.GestureRecognizers.OfType<T>().FirstOrDefault(accept) is T recognizer)
            {
                send(view, recognizer);
                return null;
            }
        return "host: nothing on the page takes that gesture";
    }

    static string Back()
    {
        // The root page gets the back press first, as with the hardware button. When it returns
        // false, the top modal page is popped, or else the top of the navigation stack.
        if (shownRoot.SendBackButtonPressed())
            return null;
        var navigation = App.MainPage.Navigation;
        // The pops are not awaited; the Settle that follows gives them time before the render.
        if (App.NavigationProxy.ModalStack.Count > 0)
            navigation.PopModalAsync();
        else if (navigation.NavigationStack.Count > 1)
            navigation.PopAsync();
        else
            return "host: back not handled by the app (the phone would leave it)";
        return null;
    }

    // ---- the app's dialogs, each answered by the next input line

    class Dialog
    {
        public string Question;
        public Func<string, string> Answer; // sets the app's result from the line; returns the choice
    }

    static void Subscribe()
    {
        var ci = StringComparison.OrdinalIgnoreCase;
        // An alert with no accept button has only a cancel, so any line closes it with false.
        // Otherwise the accept text or "yes", in any case, gives true and anything else gives
        // false: with accept "Yes" and cancel "No", "YES" answers "Yes" and "later" answers "No".
        MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (p, a) => AddDialog(
            $"alert: {a.Title}: {a.Message}\n  answer " + (a.Accept == null ? $"anything to close [{a.Cancel}]" : $"\"{a.Accept}\" (or yes), anything else is \"{a.Cancel}\""),
            line =>
            {
                bool yes = a.Accept != null && (line.Equals(a.Accept, ci) || line.Equals("yes", ci));
                a.SetResult(yes);
                return yes ? a.Accept : a.Cancel;
            }));
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (p, a) =>
        {
            // The choices are the buttons, then the destruction, then the cancel, with nulls
            // dropped, numbered from 1.
            var choices = (a.Buttons ?? new string[0]).Append(a.Destruction).Append(a.Cancel).Where(c => c != null).ToList();
            AddDialog($"sheet: {a.Title}\n" + string.Concat(choices.Select((c, i) => $"  {i + 1}) {c}\n")) + "  answer a choice or its number", line =>
            {
                // A number in range picks by position; otherwise an exact text match, then a
                // case-insensitive one, and failing both, the cancel text. With [Upgrade firmware,
                // Remove, Cancel], "2" and "remove" both give Remove, and "9" gives Cancel.
                var said = int.TryParse(line, out int k) && k >= 1 && k <= choices.Count ? choices[k - 1]
                    : choices.FirstOrDefault(c => c == line) ?? choices.FirstOrDefault(c => c.Equals(line, ci)) ?? a.Cancel;
                a.SetResult(said);
                return said;
            });
        });
        MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (p, a) => AddDialog(
            $"prompt: {a.Title}: {a.Message} [{a.Placeholder}]\n  answer the text (an empty line cancels)",
            line =>
            {
                // An empty line sets a null result, which the app receives as a cancelled prompt;
                // the printed answer is then empty.
                a.SetResult(line.Length == 0 ? null : line);
                return line;
            }));
    }

    static void AddDialog(string question, Func<string, string> answer)
    {
        lock (dialogs)
            dialogs.Add(new Dialog { Question = question, Answer = answer });
        // A dialog raised between commands, for example by background work, prints its question at
        // once. One raised during a Run waits for Run's finally block.
        if (Volatile.Read(ref running) == 0)
            AskDialog();
    }

    static void AskDialog()
    {
        Dialog dialog;
        lock (dialogs)
        {
            dialog = dialogs.FirstOrDefault();
            // Only the oldest dialog is asked, and only once. The next one is printed after the
            // oldest is answered, when Run's finally calls AskDialog again.
            if (dialog == null || dialog == askedDialog)
                return;
            askedDialog = dialog;
        }
        Platform.Say(dialog.Question);
    }

    static void Answer(Dialog dialog, string line)
    {
        // The dialog is removed before it is answered, so the next AskDialog moves on to the
        // following one.
        lock (dialogs)
            dialogs.Remove(dialog);
        // The answer runs on the UI thread because setting the result completes the app's pending
        // dialog task; Settle then prints the page the answer leads to.
        Platform.Say($"host: answered \"{Platform.Main.Invoke(() => dialog.Answer(line))}\"");
        Settle();
    }
}
