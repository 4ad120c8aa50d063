/*
 * Switches the window between the full app layout and a locking screen, depending on the licence
 * state. ApplyLicence makes that choice. It runs once in the constructor, on every
 * Licensing.Changed, on each 30-second timer tick, and when a batch stops while the licence is not
 * full. BuildApp builds the sidebar, header and page hosts once. Checking a navigation radio
 * button calls Show, which moves the chosen page into the scrolling host or the filling host.
 * Dropped or handed files go through AddFiles, which ignores them while locked. TrialEndedScreen
 * shows the licence state and offers activation or a forced refresh, with one licence action
 * running at a time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Veil.Core;
using Veil.Ui;

namespace Veil;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Pages and their navigation buttons share one key; Add fills both dictionaries together, and
    /// Show indexes _pages by the key whose button was checked.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// Hosts pages whose Fills is false; it shares one grid cell with _fill, and Show keeps exactly
    /// one of the two visible.
    /// </summary>
    readonly ScrollViewer _scroll;
    readonly Border _fill;
    readonly TextBlock _title;
    readonly TextBlock _count, _status;
    readonly Ellipse _statusDot;
    readonly TextBlock _licence;
    readonly DispatcherTimer _licenceTimer;
    /// <summary>
    /// Set by the first Show, which runs when BuildApp checks the Files button.
    /// </summary>
    PageBase _current = null!;
    /// <summary>
    /// Built at most once and reused whenever the licence becomes full again, so the Session
    /// handlers BuildApp subscribes are not added twice.
    /// </summary>
    Grid? _app;
    TrialEndedScreen? _locked;
    /// <summary>
    /// Assigned inside BuildApp, so it stays null until the licence has been full at least once;
    /// AddFiles checks for that.
    /// </summary>
    public FilesPage Files { get; private set; } = null!;

    /// <summary>
    /// Derived from Content rather than kept as a flag, so it follows every swap ApplyLicence
    /// makes.
    /// </summary>
    public bool Locked => Content is TrialEndedScreen;

    public MainWindow()
    {
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(26, 0, 14, 0)
        };
        _fill = new Border { Padding = new Thickness(26, 0, 16, 16) };
        _title = Kit.T("", 22, bold: true);
        _count = Kit.T("", 12.5, Kit.Dim);
        _status = Kit.T("Ready", 12, Kit.Dim, center: true);
        _statusDot = Kit.Dot(Kit.Grey, 9);
        _licence = Kit.T("", 12, Kit.Dim, bold: true);
        _licenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

        Title = "Veil";
        // On a 1366-pixel work area the width becomes 1342; on a wide screen it stops at 1560.
        Width = Math.Min(1560, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(940, SystemParameters.WorkArea.Height - 24);
        MinWidth = 1120;
        MinHeight = 680;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        AllowDrop = true;
        // Only file drops are answered here. The copy cursor appears only when the window is
        // unlocked and no batch is running.
        DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effects = Locked || Session.Running
                ? DragDropEffects.None
                : DragDropEffects.Copy;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            e.Handled = true;
            // AddFiles is queued to run after the drop event returns, and its task result is not
            // observed here.
            Dispatcher.BeginInvoke(() => AddFiles(paths));
        };

        Licensing.Changed += ApplyLicence;
        _licenceTimer.Tick += (_, _) => ApplyLicence();
        _licenceTimer.Start();
        Session.StateChanged += () =>
        {
            // ApplyLicence returns early while a batch runs, so the lock that was put off is
            // applied here once the batch stops.
            if (!Session.Running && !Licensing.Full && !Locked) ApplyLicence();
        };
        Licensing.Changed += Session.ApplyWatch;
        // Sets Content before the window first appears, to either the app layout or the locked
        // screen.
        ApplyLicence();

        // The window handle exists only from SourceInitialized onward; earlier calls to TitleBar
        // find a zero handle and return.
        SourceInitialized += (_, _) => TitleBar(this);
        Kit.ThemeChanged += () => TitleBar(this);

        // If the icon cannot be loaded, the error is swallowed and the window keeps its default
        // icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/veil.ico")); }
        catch { }
    }

    /// <summary>
    /// Hands the window a list of paths.
    /// </summary>
    public Task<List<Item>> AddFiles(IReadOnlyList<string> paths)
    {
        // An empty list returns a completed empty result without switching page.
        if (paths.Count == 0) return Task.FromResult(new List<Item>());
        // The null check covers a window whose app layout was never built because the licence was
        // never full.
        if (Locked || !Licensing.Full || Files is null)
        {
            Log.Write($"{paths.Count} file(s) handed to Veil were ignored: the trial has ended and there is no licence.");
            return Task.FromResult(new List<Item>());
        }
        // Switches to Files first so the list being filled is on screen.
        Go("Files");
        return Files.AddAsync(paths);
    }

    void ApplyLicence()
    {
        if (!Licensing.Full)
        {
            // a batch that is already running finishes on the settings it started with
            if (Session.Running) return;

            // the trial is over and there is no licence: nothing is cleaned
            Session.Clear();
            // The session is cleared and the watch stopped before the locked screen takes over.
            Session.StopWatch();
            // Created once; Render refreshes its text on every call, including each timer tick.
            _locked ??= new TrialEndedScreen();
            _locked.Render();
            // Content is only assigned when it differs, so repeated ticks leave the current tree
            // alone.
            if (!ReferenceEquals(Content, _locked)) Content = _locked;
            return;
        }

        _app ??= BuildApp();
        if (!ReferenceEquals(Content, _app)) Content = _app;
        ShowLicence();
    }

    Grid BuildApp()
    {
        // Each Add creates the page's navigation button; the sidebar stack is later filled from
        // _nav.Values.
        Add("Files", "\uE8B7", Files = new FilesPage());
        Add("Share", "\uE72D", new SharePage());
        Add("History", "\uE81C", new HistoryPage());
        Add("Settings", "\uE713", new SettingsPage());
        Add("Licence", "\uE8D7", new LicencePage());
        // Lets pages request a page change through the same locked-aware Go.
        Kit.Navigate = Go;

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo(26));
        var name = Kit.T("Veil", 19, bold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);

        var stack = new StackPanel();
        foreach (var r in _nav.Values) stack.Children.Add(r);

        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);

        var foot = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        // The dot is docked left and the status text, as the last child, fills the rest of the
        // footer.
        foot.Children.Add(_statusDot);
        foot.Children.Add(_status);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        // Docked after foot, so the licence label sits just above the footer; the navigation
        // stack, added last, fills the space between brand and label.
        DockPanel.SetDock(_licence, Dock.Bottom);
        side.Children.Add(brand);
        side.Children.Add(foot);
        side.Children.Add(_licence);
        side.Children.Add(stack);

        var head = new DockPanel { Margin = new Thickness(26, 18, 26, 12) };
        _count.VerticalAlignment = VerticalAlignment.Bottom;
        _count.Margin = new Thickness(0, 0, 0, 4);
        // The count is docked right and the title, added last, takes the remaining width.
        DockPanel.SetDock(_count, Dock.Right);
        head.Children.Add(_count);
        head.Children.Add(_title);

        var main = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        main.Children.Add(head);
        var body = new Grid();
        body.Children.Add(_scroll);
        // Both hosts overlap in the same cell; Show collapses whichever one is not in use.
        body.Children.Add(_fill);
        main.Children.Add(body);

        var root = new Grid { Background = Kit.Bg };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // Placed in column 0 and aligned right, so the 1-pixel line draws on the sidebar's right
        // edge.
        var sep = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(side);
        root.Children.Add(sep);
        Grid.SetColumn(main, 1);
        root.Children.Add(main);

        // Subscribed here rather than in the constructor, which is safe because BuildApp runs only
        // once.
        Session.StateChanged += ShowStatus;
        Session.ListChanged += ShowStatus;
        Session.WatchChanged += ShowStatus;
        // Checking the button raises Checked, which runs Show("Files").
        _nav["Files"].IsChecked = true;
        ShowStatus();
        return root;
    }

    public static UIElement Logo(double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"))
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    void ShowLicence()
    {
        var s = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(s);
        _licence.Foreground = s.State == Mint.Client.LicenceState.NoLicence ? Kit.Dim : Kit.Accent;
    }

    void ShowStatus()
    {
        // Checked in priority order. Busy shows the accent colour. A non-empty problem message
        // shows the watch colour. A running watch shows the good colour. Anything else is grey.
        _statusDot.Fill = Session.Busy ? Kit.Accent
            : Session.MessageIsProblem && Session.Message.Length > 0 ? Kit.Watch
            : Session.Watch?.Running == true ? Kit.Good
            : Kit.Grey;
        // Priority order: with no batch, no reading and no message, a running watch reads
        // "Watching the Share folder" even when the list has items.
        _status.Text = Session.Running ? "Cleaning…"
            : Session.Adding ? "Reading the files…"
            : Session.Message.Length > 0 ? Session.Message
            : Session.Watch?.Running == true ? "Watching the Share folder"
            : Session.Items.Count == 0 ? "No files yet"
            : "Ready";
        // Left empty when the list is empty, so the header shows only the title.
        _count.Text = Session.Items.Count == 0 ? "" : Fmt.Count(Session.Items.Count, "file", "files") + " in the list";
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        // Ignored while locked or for an unknown key; otherwise checking the button leads to Show
        // through its Checked handler.
        if (!Locked && _nav.TryGetValue(key, out var r)) r.IsChecked = true;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // A non-filling page was wrapped in a Border on its last showing; it must be detached from
        // that wrapper before it can be placed in a host again.
        if (_current.Parent is Border b) b.Child = null;
        _scroll.Content = null;
        _fill.Child = null;
        if (_current.Fills)
        {
            _fill.Child = _current;
            _fill.Visibility = Visibility.Visible;
            _scroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            // right padding keeps the scrollbar clear of cards, tiles and table headings
            _scroll.Content = new Border { Child = _current, Padding = new Thickness(0, 0, 12, 26) };
            // Each showing of a scrolling page starts at its top, because a fresh wrapper is
            // created every time.
            _scroll.ScrollToTop();
            _scroll.Visibility = Visibility.Visible;
            _fill.Visibility = Visibility.Collapsed;
        }
        _current.Shown();
        _current.CatchUp();
    }

    /// <summary>
    /// Put the Windows title bar on the current theme (Windows 10/11). Old
    /// Windows refuses the attribute, and the window simply stays as it was.
    /// </summary>
    public static void TitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            int dark = Kit.IsDark ? 1 : 0;
            // If the first attribute call returns a nonzero result, the same value is tried with
            // the other attribute number; any remaining failure is ignored.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
        }
        catch
        {
        }
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    void Add(string key, string glyph, PageBase page)
    {
        // A repeated key would replace both the page and its button.
        _pages[key] = page;
        var r = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        // The shared GroupName unchecks the other buttons, so only one page is current.
        r.Checked += (_, _) => Show(key);
        _nav[key] = r;
    }
}

/// <summary>
/// The only thing shown once the trial is over and there is no licence. It
/// cannot be skipped: until a key is entered, nothing gets cleaned.
/// </summary>
public sealed class TrialEndedScreen : Grid
{
    public const string ShareWarning = "Files you put in your Share folder are no longer being cleaned.";

    readonly TextBlock _title, _message, _note, _share;
    readonly Border _shareBox;
    readonly TextBox _key;
    readonly Button _activate, _buy, _check;
    /// <summary>
    /// Set while an Activate or Check is pending; Busy uses it to turn away overlapping actions.
    /// </summary>
    bool _busy;

    /// <summary>Everything shown on the screen, as one string.</summary>
    public string Words =>
        string.Join(" | ", new[] { _title.Text, _message.Text, _share.Text }.Where(t => t.Length > 0));

    public TrialEndedScreen()
    {
        _title = Kit.T("", 24, bold: true, center: true);
        _message = Kit.T("", 14, Kit.Dim, center: true);
        _note = Kit.T("", 13, Kit.Bad, center: true);
        _share = Kit.T("", 14, Kit.Fg, bold: true, center: true);

        // Typed or pasted text is converted to upper case as it enters the box.
        _key = new TextBox { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
        _activate = new Button { Content = "Enter licence key" };
        _buy = Kit.Ghost("Buy a licence");
        _check = Kit.Ghost("Check my licence again");

        Background = Kit.Bg;
        _title.TextAlignment = _message.TextAlignment = _note.TextAlignment = _share.TextAlignment = TextAlignment.Center;
        _note.Visibility = Visibility.Collapsed;
        _activate.Margin = new Thickness(10, 0, 0, 0);
        _buy.Margin = new Thickness(10, 0, 0, 0);
        _buy.FontSize = 13;
        _check.HorizontalAlignment = HorizontalAlignment.Center;

        _shareBox = new Border
        {
            Background = Kit.Alpha(Kit.Bad, 34),
            BorderBrush = Kit.Alpha(Kit.Bad, 140),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 13),
            Child = _share
        };

        _activate.Click += async (_, _) => await Activate();
        // Return in the key box does the same as the button.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Activate(); };
        _buy.Click += (_, _) =>
        {
            try
            {
                // Opens the store address through the shell and releases the Process handle at
                // once; failures are only logged.
                Process.Start(new ProcessStartInfo(Licensing.StoreUrl) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write($"Open store: {ex.Message}");
            }
        };
        _check.Click += async (_, _) => await Check();

        var logo = MainWindow.Logo(56);
        ((FrameworkElement)logo).HorizontalAlignment = HorizontalAlignment.Center;

        var keyRow = Kit.Inline(0, _key, _activate, _buy);
        keyRow.HorizontalAlignment = HorizontalAlignment.Center;

        var note = Kit.T(
            "The files Veil has already cleaned are ordinary files and stay yours. Your presets and the history of your batches are kept, and are there again as soon as a key is entered.",
            12.5, Kit.Faint, center: true);
        note.TextAlignment = TextAlignment.Center;

        var card = Kit.Card(Kit.Stack(16, logo, _title, _message, _shareBox, keyRow, _note, _check, note), 36);
        card.MaxWidth = 780;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Margin = new Thickness(30);
        Children.Add(card);
    }

    /// <summary>Shows the current licence state.</summary>
    public void Render()
    {
        var s = Licensing.Status;
        _title.Text = s.State == Mint.Client.LicenceState.TrialExpired
            ? "Your free trial has ended"
            : Licensing.ShortLabel(s);
        _message.Text = s.State == Mint.Client.LicenceState.TrialExpired
            ? "The 14-day trial of Veil is over. Enter a licence key to carry on, or buy one from the store."
            : s.Message;
        // The refresh button appears only when a licence is present or the state is Invalid.
        _check.Visibility = s.Licence != null || s.State == Mint.Client.LicenceState.Invalid ? Visibility.Visible : Visibility.Collapsed;

        // Settings are read fresh on each Render. A warning about the folder needs the watch
        // switched on and a non-empty folder.
        var settings = Session.Data.LoadSettings();
        var watching = settings.WatchOn && settings.WatchFolder.Length > 0;
        _share.Text = watching
            ? $"{ShareWarning} Anything put in {settings.WatchFolder} from now on still has its location, device and names inside it. Do not share from that folder until a licence is entered."
            : "Nothing is being cleaned any more: files you drop on Veil, send to it from Explorer or put in a Share folder are left exactly as they are.";
    }

    void Say(string text, bool good = false)
    {
        _note.Text = text;
        _note.Foreground = good ? Kit.Good : Kit.Bad;
        // Passing an empty string hides the note line.
        _note.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task Busy(Func<Task> action)
    {
        // A second click while an action is pending returns at once without doing anything.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex)
        {
            Log.Write($"Licence action: {ex}");
            Say("Something went wrong: " + ex.Message);
        }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        if (key.Length == 0)
        {
            Say("Type or paste the licence key from your purchase email first.");
            return;
        }
        // Clears any earlier note before the server call.
        Say("");
        var r = await Licensing.Client.ActivateAsync(key);
        if (r.Success) _key.Clear();
        else Say(r.Message);
        // The returned status is applied whether activation succeeded or not.
        Licensing.Set(r.Status);
    });

    Task Check() => Busy(async () =>
    {
        var r = await Licensing.Client.RefreshAsync(force: true);
        // Even when the server is unreachable, the returned status is still passed to
        // Licensing.Set.
        if (r.Outcome == Mint.Client.CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.");
        Licensing.Set(r.Status);
    });
}
