/*
 * Edits the Share folder settings and shows whether Session's folder watcher is running. Each
 * control handler reloads the settings from Session.Data, changes one field and passes them to
 * Save. Save stores them, turns start with Windows on or off, asks Session to apply the watch and
 * then redraws. Refresh reads everything back from the stored settings and Session.Watch. It runs
 * when the page is shown, after every save and, through WatchChanged, when Session reports a
 * change while the page is visible.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Veil.Core;

namespace Veil.Ui;

/// <summary>
/// The optional watched Share folder: what it is for, switching it on and how it
/// cleans.
/// </summary>
public sealed class SharePage : PageBase
{
    public override string Title { get { return "Share folder"; } }

    private readonly CheckBox _on = Kit.Check("Clean everything that is put into my Share folder", false);
    private readonly TextBlock _folder = Kit.T("", 13, null, false, true);
    private readonly TextBlock _state = Kit.T("", 13, null, true, true);
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly StackPanel _levels;
    private readonly TextBox _days = Kit.Input(50, "");
    private readonly CheckBox _toasts = Kit.Check("Show a notification for each file that is cleaned", false);
    private readonly Button _open = Kit.Ghost("Open the Share folder");
    private readonly Button _originals = Kit.Ghost("Open the kept originals");

    public SharePage()
    {
        // These settings only seed the level pills and the day count. The other controls are
        // filled by Refresh.
        Settings current = Session.Data.LoadSettings();
        Button choose = Kit.Ghost("Choose the folder…", Choose);

        _on.Click += (_, _) =>
        {
            Settings settings = Session.Data.LoadSettings();
            bool on = _on.IsChecked == true;
            // Switching on without a folder opens the chooser first, and Choose saves the folder
            // itself. If no folder results, the box is unticked again and WatchOn is not saved.
            if (on && settings.WatchFolder.Length == 0)
            {
                Choose();
                settings = Session.Data.LoadSettings();
                if (settings.WatchFolder.Length == 0) { _on.IsChecked = false; return; }
            }
            settings.WatchOn = on;
            Save(settings);
        };

        // The pill values 0 to 3 index the name array below, and LevelIndex maps the stored name
        // back. Any unrecognised name selects Personal.
        _levels = Kit.Pills(new (string, int)[]
        {
            ("Location only", 0),
            ("Personal details", 1),
            ("Everything", 2),
            ("My custom choice", 3),
        }, LevelIndex(current.WatchLevel),
            v =>
            {
                Settings settings = Session.Data.LoadSettings();
                settings.WatchLevel = new[] { "Location", "Personal", "Everything", "Custom" }[v];
                Save(settings);
            });
        _days.Text = current.WatchKeepDays.ToString();
        _days.LostFocus += (_, _) =>
        {
            Settings settings = Session.Data.LoadSettings();
            // The typed value is clamped to 1 through 365, and text that does not parse keeps the
            // stored value. For example, "0" becomes 1, "400" becomes 365 and "abc" restores the
            // previous number. The box is then rewritten to match.
            settings.WatchKeepDays = int.TryParse(_days.Text.Trim(), out int v) ? Math.Clamp(v, 1, 365) : settings.WatchKeepDays;
            _days.Text = settings.WatchKeepDays.ToString();
            Save(settings);
        };
        _toasts.Click += (_, _) =>
        {
            Settings settings = Session.Data.LoadSettings();
            settings.Toasts = _toasts.IsChecked == true;
            Save(settings);
        };
        _open.Click += (_, _) =>
        {
            string folder = Session.Data.LoadSettings().WatchFolder;
            if (folder is not null && folder.Length > 0 && Directory.Exists(folder))
            {
                Kit.OpenPath(folder);
            }
        };
        _originals.Click += (_, _) =>
        {
            // When the originals folder does not exist yet, a message is shown instead.
            string originals = Path.Combine(Session.Data.LoadSettings().WatchFolder, Watcher.OriginalsName);
            if (Directory.Exists(originals))
            {
                Kit.OpenPath(originals);
            }
            else
            {
                Session.Say("No originals have been set aside yet.", false);
            }
        };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(10, _state, _detail, Kit.Inline(10, _open, _originals)), 16),
            Kit.Titled("Switch", Kit.Stack(10,
                Kit.T("Pick a folder to keep things you are about to send. Whatever you put into it is cleaned where it is, at the level below, and can be attached or uploaded straight from there. The original is not thrown away: it is moved into a \"Veil originals\" folder inside the Share folder and kept for the number of days you set.", 13, Kit.Dim, false, true),
                _on,
                Kit.Inline(12, choose, _folder),
                Kit.T("The Share folder only works while Veil is running. While it is switched on, closing Veil's window leaves a small icon in the notification area, and Veil starts with Windows. It also only works with a licence or during the trial: when neither holds, files put there are not cleaned, and Veil tells you so.", 12.5, Kit.Faint, false, true))),
            Kit.Titled("How it cleans", Kit.Stack(10,
                _levels,
                Kit.Inline(8, Kit.T("Keep each original for", 13, null, false, false), _days, Kit.T("days, then move it to the Recycle Bin", 13, null, false, false)),
                _toasts)));

        Session.WatchChanged += delegate
        {
            Invalidate();
            if (IsVisible)
            {
                CatchUp();
            }
        };
    }

    private static int LevelIndex(string level)
    {
        return level switch
        {
            "Location" => 0,
            "Everything" => 2,
            "Custom" => 3,
            _ => 1,
        };
    }

    private void Choose()
    {
        string[]? folders = Kit.AskFolders("The folder to use as your Share folder", false);
        // Only a single chosen folder is accepted. A cancel or any other count leaves the settings
        // untouched.
        if (folders is null || folders.Length != 1)
        {
            return;
        }
        Settings settings = Session.Data.LoadSettings();
        settings.WatchFolder = folders[0];
        Save(settings);
    }

    private void Save(Settings s)
    {
        Session.Data.SaveSettings(s);
        try
        {
            // Start with Windows is on only while watching is switched on and a folder is set.
            // Settings are already saved before this call. Access, IO and security errors are only
            // logged, and any other exception propagates.
            Autostart.Set(s.WatchOn && s.WatchFolder.Length > 0);
        }
        catch (Exception error) when (error is UnauthorizedAccessException || error is IOException || error is System.Security.SecurityException)
        {
            Log.Write("Start with Windows: " + error.Message);
        }
        Session.ApplyWatch();
        Refresh();
    }

    public override void Shown()
    {
        Refresh();
    }

    public override void Refresh()
    {
        Settings s = Session.Data.LoadSettings();
        _on.IsChecked = s.WatchOn;
        _toasts.IsChecked = s.Toasts;

        _folder.Text = s.WatchFolder.Length > 0 ? s.WatchFolder : "No folder chosen yet.";

        // The state has three cases. The watcher is running; it is switched on but not running,
        // shown in red; or it is switched off, shown dimmed.
        bool running = Session.Watch is { Running: true };
        _state.Text = running ? "Watching: files put in the Share folder are cleaned"
            : s.WatchOn ? "Switched on, but not watching" : "Switched off";
        _state.Foreground = running ? Kit.Good : s.WatchOn ? Kit.Bad : Kit.Dim;
        _detail.Text = running
            ? $"{s.WatchFolder}  ·  {Cats.Name(Enum.TryParse(s.WatchLevel, out Level level) ? level : Level.Personal)}  ·  originals kept {Fmt.Count(s.WatchKeepDays, "day", "days")}"
            : s.WatchOn ? "The folder could not be watched. Check that it still exists." : "Nothing is cleaned automatically. Files are only cleaned when you drop them into Veil.";

        // Both folder buttons are enabled only while a Share folder is set.
        _open.IsEnabled = _originals.IsEnabled = s.WatchFolder.Length > 0;
    }
}
