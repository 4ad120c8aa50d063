using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Veil.Core;

namespace Veil.Ui;

/// <summary>
/// Settings. Applies at once; there is no Save button for the everyday options.
/// Theme, where cleaned files go, and the Explorer entry.
/// </summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    private readonly CheckBox _sendTo = Kit.Check("Show \"Clean with Veil\" in Explorer's Send to menu");
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Bad, wrap: true);

    public SettingsPage()
    {
        var s = Session.Data.LoadSettings();

        var theme = Kit.Pills([("Follow Windows", 0), ("Light", 1), ("Dark", 2)],
            s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
            v =>
            {
                // Each change loads the settings afresh before saving. This way a stale copy never
                // overwrites what another switch saved.
                var x = Session.Data.LoadSettings();
                x.Theme = v == 2 ? "dark" : v == 1 ? "light" : "system";
                Session.Data.SaveSettings(x);
                // When the theme is forced, the choice is still saved but not applied.
                if (!App.ThemeForced) Kit.ApplyTheme(x.Theme);
            });

        var (folderBox, _) = OptionsDialog.Build(() => { });

        // One switch per setting, and each one applies when it is ticked, like the theme
        // buttons on the same page.
        CheckBox Flag(string text, bool on, Action<Settings, bool> set)
        {
            var box = Kit.Check(text, on);
            box.Click += (_, _) =>
            {
                var x = Session.Data.LoadSettings();
                set(x, box.IsChecked == true);
                Session.Data.SaveSettings(x);
            };
            return box;
        }

        var subfolders = Flag("When a folder is added, look in its subfolders too",
            s.Subfolders, (x, v) => x.Subfolders = v);
        var music = Flag("When a folder is added, pick up music files too (MP3, M4A, FLAC)",
            s.Music, (x, v) => x.Music = v);

        // The caveat about music is the honest one, and it belongs with the option.
        var musicNote = Kit.T(
            "Off by default: a music file's tags are mostly its title and artist, which you " +
            "usually want to keep. A music file you add by itself is always read.",
            12.0, Kit.Faint, wrap: true);
        musicNote.Margin = new Thickness(22, 0, 0, 0);

        // History: keep the names of cleaned files, or forget them.
        var keepNames = Flag(
            "Keep the names of cleaned files in the history",
            s.NamesInHistory, (x, v) => x.NamesInHistory = v);

        _sendTo.Click += (_, _) =>
        {
            try
            {
                if (_sendTo.IsChecked == true) SendTo.Create(); else SendTo.Remove();
                _note.Text = "";
            }
            catch (Exception ex)
            {
                _note.Text = "The Send to entry could not be changed: " + ex.Message;
            }
            // The box is reset to the entry's real state, so it is correct even when creating or
            // removing failed.
            _sendTo.IsChecked = SendTo.Exists;
        };

        var sendLevel = Kit.Choice(
            ["Open Veil with the files listed, and let me choose",
                "Remove location only, at once",
                "Remove personal details, at once",
                "Remove everything, at once",
                "Use my custom choice, at once"],
            s.SendToLevel switch { "Location" => 1, "Personal" => 2, "Everything" => 3, "Custom" => 4, _ => 0 },
            v =>
            {
                var x = Session.Data.LoadSettings();
                // This array must stay in the same order as the choice list above, because v
                // indexes it.
                x.SendToLevel = new[] { "Ask", "Location", "Personal", "Everything", "Custom" }[v];
                Session.Data.SaveSettings(x);
            }, minWidth: 400);

        var sendToNote = Kit.T(
            "Select files or folders in Explorer, right-click, Send to, Clean with Veil. " +
            "The entry is a shortcut in your own Send to folder; nothing is installed for " +
            "other users and no administrator is needed.",
            12.0, Kit.Faint, wrap: true);

        var notices = Kit.Ghost("Open the licences of the libraries Veil uses", () =>
            Kit.OpenPath(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt")));
        notices.HorizontalAlignment = HorizontalAlignment.Left;

        var privacy = Kit.T(
            "Veil works entirely on this PC. Your files are never uploaded. The only " +
            "connections it makes are to the Mintmark store, to check your licence and to " +
            "look for a new version. \"Open in maps\" hands two numbers to your browser, and " +
            "only when you press it.",
            12.5, Kit.Dim, wrap: true);
        // The version, as plain text.
        var about = Kit.T($"Veil {Licensing.Version}", 12.0, Kit.Faint);

        Content = Kit.Stack(14,
            Kit.Titled("Look", theme),
            Kit.Titled("Where cleaned files go", folderBox),
            Kit.Titled("Adding folders", Kit.Stack(2, subfolders, music, musicNote)),
            Kit.Titled("Explorer's Send to menu", Kit.Stack(10, _sendTo,
                Kit.Inline(10, Kit.T("What it does"), sendLevel), sendToNote, _note)),
            Kit.Titled("History", keepNames),
            Kit.Titled("Privacy", Kit.Stack(10, privacy, notices, about)));
    }

    /// <summary>
    /// The entry can be added or removed outside the app, so the box is re-read each time the page
    /// is opened.
    /// </summary>
    public override void Shown() => _sendTo.IsChecked = SendTo.Exists;
}

/// <summary>
/// The tray icon: the veil mark, and the state on top of it rather than a tiny
/// pause symbol somebody has to recognise. A faded mark with bold bars for paused, and
/// the faded mark alone for not protecting; at 16 px, a shape is readable where a glyph
/// is not. One icon is composed per state and badge, and handed to the tray.
/// </summary>
public sealed class TrayIcons : IDisposable
{
    public const int Working = 0, Paused = 1, Off = 2;

    private readonly System.Drawing.Bitmap _base;
    private System.Drawing.Icon? _icon;

    /// <summary>
    /// Every shape contains ":", so the first Get always builds an icon.
    /// </summary>
    private string _shape = "";

    public TrayIcons()
    {
        // The app's shield, as a bitmap we can draw over. Falls back to a stock
        // icon if the file cannot be read, so the tray is never empty.
        try
        {
            // A null from the extraction falls back to the stock icon. Either way it is resized to
            // 32 px.
            using var i = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            using var sized = new System.Drawing.Icon(i ?? System.Drawing.SystemIcons.Application, 32, 32);
            _base = sized.ToBitmap();
        }
        catch
        {
            _base = System.Drawing.SystemIcons.Application.ToBitmap();
        }
    }

    public System.Drawing.Icon Get(int state, long today, bool asking)
    {
        // "?" wins over any count. Zero or less shows no badge, and above 99 shows "99+". For
        // example, 7 shows "7" and 150 shows "99+".
        var badge = asking ? "?" : today <= 0 ? "" : today > 99 ? "99+" : today.ToString();

        // Same shape as nothing has changed, so hand back the icon already made
        // rather than building a new one on every repaint of the label.
        var shape = state + ":" + badge;
        if (shape == _shape && _icon != null) return _icon;

        var icon = Make(state, badge, asking);
        // The previous icon is disposed only once the new one exists, so one composed icon is held
        // at a time.
        _icon?.Dispose();
        _shape = shape;
        return _icon = icon;
    }

    private System.Drawing.Icon Make(int state, string badge, bool asking)
    {
        using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(System.Drawing.Color.Transparent);

            if (state == Working)
                g.DrawImage(_base, new System.Drawing.Rectangle(0, 0, 32, 32));
            else
            {
                // Paused or not protecting: the mark drawn faded, so the state reads before
                // any shape does.
                var fade = new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.38f };
                using var attrs = new System.Drawing.Imaging.ImageAttributes();
                attrs.SetColorMatrix(fade);
                g.DrawImage(_base, new System.Drawing.Rectangle(0, 0, 32, 32),
                    0, 0, 32, 32, System.Drawing.GraphicsUnit.Pixel, attrs);

                if (state == Paused)
                {
                    // Two heavy bars, thick enough to read at every size the tray shows.
                    using var bar = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 180, 41));
                    // Each bar is 5 by 16 px, at x 9 and x 18, with a 4 px gap between them on the
                    // 32 px canvas.
                    g.FillRectangle(bar, 9, 8, 5, 16);
                    g.FillRectangle(bar, 18, 8, 5, 16);
                }
            }

            // The badge - today's count, or "?" when it still has to be asked about.
            // Never on an off icon.
            if (badge.Length > 0 && state != Off)
            {
                // Width grows with the badge: 1 character gives 15 px, 2 give 20 px and "99+"
                // gives 25 px. The chip is right-aligned, and its y of 17 plus height 15 reaches
                // the bottom edge at 32.
                float w = badge.Length == 1 ? 15 : badge.Length == 2 ? 20 : 25;
                var chip = new System.Drawing.RectangleF(32 - w, 17, w, 15);
                using var fill = new System.Drawing.SolidBrush(asking
                    ? System.Drawing.Color.FromArgb(240, 180, 41)
                    : System.Drawing.Color.FromArgb(91, 70, 214));
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Two half-circle arcs, 10 px wide, joined by CloseFigure make the pill shape.
                    path.AddArc(chip.X, chip.Y, 10, chip.Height, 90, 180);
                    path.AddArc(chip.Right - 10, chip.Y, 10, chip.Height, 270, 180);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                }
                using var font = new System.Drawing.Font("Segoe UI", badge.Length > 2 ? 8.5f : 10.5f,
                    System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                using var textBrush = new System.Drawing.SolidBrush(asking ? System.Drawing.Color.Black : System.Drawing.Color.White);
                using var sf = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center,
                };
                g.DrawString(badge, font, textBrush, new System.Drawing.RectangleF(chip.X, chip.Y, chip.Width, chip.Height + 1), sf);
            }
        }

        var hIcon = bmp.GetHicon();
        try
        {
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    /// <summary>Icon.FromHandle does not own the handle GetHicon made, so it is
    /// destroyed here once the icon has been cloned.</summary>
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    public void Dispose()
    {
        _icon?.Dispose();
        _base.Dispose();
    }
}

/// <summary>
/// A small notification in the bottom corner.
/// Plain rather than clever: a borderless window that never takes focus, a title,
/// the text, and its own buttons where there are any.
/// </summary>
public sealed class Toast : Window
{
    private readonly DispatcherTimer _timer = new();
    private static readonly List<Toast> Open = [];

    private const int WsExNoActivate = 0x08000000, WsExToolWindow = 0x00000080, GwlExStyle = -20;
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);

    public static void Show(string title, string text, (string Text, Action Do)[]? buttons = null,
        Action? clicked = null, int seconds = 12)
    {
        try
        {
            // At most four at once, and the oldest goes first. Its Closed handler removes it from
            // Open.
            if (Open.Count >= 4) Open[0].Close(); // never a stack that eats the screen
            var t = new Toast(title, text, buttons ?? [], clicked, seconds);
            // Added before Show, because Place runs on Loaded and stacks this toast above those
            // listed before it in Open.
            Open.Add(t);
            t.Show();
            t._timer.Start();
        }
        catch (Exception ex) { Log.Write("Toast: " + ex.Message); }
    }

    private Toast(string title, string text, (string Text, Action Do)[] buttons, Action? clicked, int seconds)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        Width = 380;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        var head = new DockPanel();
        var close = Kit.Glyph("\uE8BB", 9, Kit.Dim);
        close.Padding = new Thickness(8, 4, 2, 4);
        close.Cursor = System.Windows.Input.Cursors.Hand;
        // Marked handled, so the click does not bubble to the window and also run clicked.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var veil = Kit.T("Veil", 11.5, Kit.Accent, bold: true);
        veil.Margin = new Thickness(0, 0, 8, 0);
        head.Children.Add(veil);

        var stack = Kit.Stack(6, head, Kit.T(title, 13.5, Kit.Fg, bold: true, wrap: true), Kit.T(text, 12.5, Kit.Dim, wrap: true));
        if (buttons.Length > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            for (var i = 0; i < buttons.Length; i++)
            {
                var (label, act) = buttons[i];
                // The first button is the primary one and the rest are ghosts. Each one closes the
                // toast before running its action.
                FrameworkElement b = i == 0 ? Kit.Btn(label, () => { Close(); act(); })
                    : Kit.Ghost(label, () => { Close(); act(); });
                b.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(b);
            }
            stack.Children.Add(row);
        }

        var card = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 14, 14),
            Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.35 },
            Child = stack,
        };
        Content = card;

        if (clicked != null)
        {
            Cursor = System.Windows.Input.Cursors.Hand;
            MouseLeftButtonUp += (_, _) => { Close(); clicked(); };
        }

        // Set once the window handle exists and before the window is shown.
        SourceInitialized += (_, _) =>
        {
            // Never takes focus, never in alt-tab.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        };

        Loaded += (_, _) => Place();
        Closed += (_, _) =>
        {
            _timer.Stop();
            Open.Remove(this);
            // Slide up into the space vacated instead of leaving a hole.
            foreach (var t in Open.ToList()) t.Place();
        };
        _timer.Interval = TimeSpan.FromSeconds(seconds);
        _timer.Tick += (_, _) => Close();
        // Leaving restarts the full interval, so a toast never vanishes just as the pointer
        // leaves.
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => _timer.Start();
    }

    /// <summary>
    /// Toasts stack upwards from the work area's bottom, oldest lowest. For example, with a bottom
    /// of 1040, the first toast 120 tall sits with its top at 914, and the next one's bottom is at
    /// 914.
    /// </summary>
    private void Place()
    {
        var work = SystemParameters.WorkArea;
        var bottom = work.Bottom - 6;
        foreach (var t in Open)
        {
            if (t == this) break;
            bottom -= t.ActualHeight;
        }
        Left = work.Right - Width - 6;
        Top = bottom - ActualHeight;
    }

    /// <summary>Closes every toast on screen.</summary>
    public static void CloseAll() { foreach (var t in Open.ToList()) t.Close(); }

    /// <summary>How many are on screen.</summary>
    public static int Count => Open.Count;
}
