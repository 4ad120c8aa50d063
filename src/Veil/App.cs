using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Veil.Core;
using Veil.Ui;
using Forms = System.Windows.Forms;

namespace Veil;

/// <summary>
/// The application: its resources, one instance per data folder, the tray icon and its
/// notifications, and what the command line asks for (--tray, --sendto).
/// </summary>
public sealed class App : Application
{
    MainWindow _window = null!;
    TrayIcons _icons = null!;
    Forms.NotifyIcon _tray = null!;
    bool _quitting;

    /// <summary>Files handed over by Send to that still wait for a choice.</summary>
    readonly List<Item> _asking = [];

    /// <summary>Windows' high-contrast mode forces its own colours: no theme is applied.</summary>
    public static bool ThemeForced => SystemParameters.HighContrast;

    public void InitializeComponent()
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Resources["Nav"] = Nav();
    }

    /// <summary>A side button: the glyph in Tag beside the page's name. The brushes are bound
    /// rather than set, since a style freezes what it is given and the theme changes them.</summary>
    static Style Nav()
    {
        static Binding B(Brush brush) => new() { Source = brush };

        var glyph = new FrameworkElementFactory(typeof(TextBlock), "glyph");
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 15.0);
        glyph.SetValue(FrameworkElement.WidthProperty, 30.0);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetBinding(TextBlock.TextProperty, new Binding("Tag") { RelativeSource = RelativeSource.TemplatedParent });
        var name = new FrameworkElementFactory(typeof(ContentPresenter));
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.AppendChild(glyph);
        row.AppendChild(name);
        var box = new FrameworkElementFactory(typeof(Border));
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        box.SetValue(Border.PaddingProperty, new Thickness(12, 9, 12, 9));
        box.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        box.AppendChild(row);

        var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = box };
        var chosen = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        chosen.Setters.Add(new Setter(TextBlock.ForegroundProperty, B(Kit.Accent), "glyph"));
        template.Triggers.Add(chosen);

        var style = new Style(typeof(RadioButton));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, B(Kit.Dim)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.5));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(10, 1, 10, 1)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(Control.BackgroundProperty, B(Kit.Panel)));
        over.Setters.Add(new Setter(Control.ForegroundProperty, B(Kit.Fg)));
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Control.BackgroundProperty, B(Kit.Panel)));
        on.Setters.Add(new Setter(Control.ForegroundProperty, B(Kit.Fg)));
        on.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(over);
        style.Triggers.Add(on);
        return style;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // One instance per data folder: the first to make the pipe keeps it; a later start
        // hands its arguments over and leaves.
        NamedPipeServerStream pipe;
        try
        {
            pipe = new NamedPipeServerStream(Paths.Kernel("Instance"), PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HandOver(e.Args);
            Shutdown();
            return;
        }

        Paths.ClearTemp();
        Session.Init(new Db());
        Session.Allowed = () => Licensing.Full;
        if (!ThemeForced) Kit.ApplyTheme(Session.Data!.LoadSettings().Theme);

        _window = new MainWindow();
        MainWindow = _window;
        // While the Share folder is on, closing the window leaves Veil in the tray.
        _window.Closing += (_, c) =>
        {
            if (_quitting || !ShareOn()) return;
            c.Cancel = true;
            _window.Hide();
        };
        _window.Closed += (_, _) => Quit();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Veil", null, (_, _) => Open());
        menu.Items.Add("Quit Veil", null, (_, _) => Quit());
        _icons = new TrayIcons();
        _tray = new Forms.NotifyIcon { ContextMenuStrip = menu };
        _tray.MouseClick += (_, m) => { if (m.Button == Forms.MouseButtons.Left) Open(); };
        Session.WatchChanged += Tray;
        Session.HistoryChanged += Tray;
        Session.ListChanged += Tray;
        Session.WatchCleaned += Cleaned;
        Session.WatchRefused += () => Toast.Show("The Share folder has stopped", TrialEndedScreen.ShareWarning, clicked: Open);
        Tray();
        _tray.Visible = true;

        _ = Listen(pipe);
        Act(e.Args);
        Session.ApplyWatch();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _icons?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Stops the Share folder and leaves, so the installer can run.</summary>
    public static void QuitForUpdate()
    {
        Session.StopWatch();
        ((App)Current).Quit();
    }

    void Quit()
    {
        _quitting = true;
        Shutdown();
    }

    static bool ShareOn()
    {
        var s = Session.Data!.LoadSettings();
        return s.WatchOn && s.WatchFolder.Length > 0;
    }

    void Open()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Gives this start's arguments to the instance already running.</summary>
    static void HandOver(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", Paths.Kernel("Instance"), PipeDirection.Out);
            client.Connect(5000);
            using var writer = new StreamWriter(client);
            writer.Write(string.Join("\n", args));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            Log.Write("Veil is already running and could not be handed the files: " + ex.Message);
        }
    }

    /// <summary>Takes the arguments of every later start, one at a time.</summary>
    async Task Listen(NamedPipeServerStream pipe)
    {
        while (true)
        {
            await pipe.WaitForConnectionAsync();
            string text;
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                text = await reader.ReadToEndAsync();
            }
            catch (IOException ex)
            {
                Log.Write("A second start could not hand over its arguments: " + ex.Message);
                continue;
            }
            finally { pipe.Disconnect(); }
            Act(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>--sendto with paths hands them over; --tray keeps the window closed; otherwise it opens.</summary>
    void Act(string[] args)
    {
        var i = Array.IndexOf(args, "--sendto");
        if (i >= 0 && i + 1 < args.Length) _ = Send(args[(i + 1)..]);
        else if (!args.Contains("--tray")) Open();
    }

    /// <summary>Files from Explorer's Send to: listed for a choice, or cleaned at once at the
    /// level the settings name.</summary>
    async Task Send(string[] paths)
    {
        var settings = Session.Data!.LoadSettings();
        Open();
        var items = await _window.AddFiles(paths);
        if (settings.SendToLevel == "Ask")
        {
            _asking.AddRange(items);
            Tray();
            return;
        }
        while (Session.Running) await Task.Delay(200);
        var report = await Session.RunAsync(items, settings.PlanFor(settings.SendToLevel), Options.From(settings), "Send to");
        if (report is not null) ResultDialog.Show(_window, report);
    }

    /// <summary>The tray icon: the Share folder's state, today's count, and whether files wait.</summary>
    void Tray()
    {
        var s = Session.Data!.LoadSettings();
        _asking.RemoveAll(i => !Session.Items.Contains(i) || Session.LastReport?.Results.Any(r => r.Source == i.Path) == true);
        var state = Session.Watch?.Running == true ? TrayIcons.Working
            : s.WatchFolder.Length > 0 && !s.WatchOn ? TrayIcons.Paused
            : TrayIcons.Off;
        var today = Session.Data!.Batches()
            .Where(b => b.Source == "Share folder" && Fmt.Local(b.Ts).Date == DateTime.Today).Sum(b => b.Cleaned);
        _tray.Icon = _icons.Get(state, today, _asking.Count > 0);
        _tray.Text = state == TrayIcons.Working ? "Veil: watching the Share folder"
            : state == TrayIcons.Paused ? "Veil: the Share folder is switched off"
            : "Veil";
    }

    /// <summary>A file the Share folder cleaned or could not clean.</summary>
    void Cleaned(Result r)
    {
        if (!Session.Data!.LoadSettings().Toasts) return;
        var name = Path.GetFileName(r.Source);
        if (r.Outcome is Outcome.Cleaned or Outcome.Partly)
            Toast.Show($"{name} is cleaned",
                Fmt.Count(r.Removed, "item was", "items were") + " removed" +
                (r.Remaining.Count > 0 ? $"; {Fmt.Count(r.Remaining.Count, "item", "items")} could not be" : "") +
                ". The original is kept in \"" + Watcher.OriginalsName + "\".");
        else
            Toast.Show($"{name} was not cleaned", r.Why);
    }
}
