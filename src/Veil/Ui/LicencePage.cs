/*
 * Shows the licence state from Licensing and runs activation, re-checking, deactivation and
 * self-update through Licensing.Client. Render rebuilds the status card and switches between the
 * key-entry panel and the owner panel. It runs on construction, on each Licensing.Changed and when
 * the page is shown. Every server action goes through Busy, which ignores a new click while
 * another action is still running and turns an uncaught exception into a log line and a red note.
 * An update check stores what it finds in Licensing.PendingUpdate, and Install reads it back and
 * does nothing while it is null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Mint.Client;

namespace Veil.Ui;

/// <summary>
/// Page that shows the licence state, lets the user enter a key, buy one, check
/// now, deactivate, and check for and apply an update.
/// </summary>
public sealed class LicencePage : PageBase
{
    public override string Title { get { return "Licence"; } }

    private readonly TextBlock _state;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    private readonly TextBlock _note;
    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly Button _buy;
    private readonly Button _check;
    private readonly Button _deactivate;
    private readonly Button _manage;
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck;
    private readonly Button _install;
    /// <summary>
    /// Set and cleared only by Busy, so at most one licence or update action runs at a time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The right margin of 10 spaces the buttons apart when Line places them in a row.
    /// </summary>
    private static Button Btn(string text)
    {
        return new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    }

    /// <summary>
    /// Each child that is a FrameworkElement is centred vertically, so the key box and the buttons
    /// line up. Any other element is added unchanged.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement kid in kids)
        {
            FrameworkElement? element = kid as FrameworkElement;
            if (element != null)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
            }
            row.Children.Add(kid);
        }
        return row;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, null, true, false);
        _message = Kit.T("", 13.5, null, false, true);
        _detail = Kit.T("", 12.5, Kit.Dim, false, true);
        _note = Kit.T("", 12.5, Kit.Dim, false, true);
        TextBox box = new TextBox();
        box.Width = 330;
        box.TextAlignment = TextAlignment.Left;
        // Letters typed in lower case appear and are sent in upper case.
        box.CharacterCasing = CharacterCasing.Upper;
        _key = box;
        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, null, false, true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, false, true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box runs the same Activate as the button. Busy drops the
        // second trigger if the first is still pending.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await Activate(); } };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Table table = new Table(
            ("", 2.2, false),
            ("After the trial", 0.8, false),
            ("Licensed", 0.8, false));
        // The colour delegate gives column 0 the normal foreground. Column 2 and row 4, whose
        // answer is "Yes" in both columns, are shown as good, and every remaining "No" cell is
        // dim. For example, row 0, column 1 is dim.
        table.SetRows(
            new string[][]
            {
                new string[] { "Seeing what is hidden in a file, and the privacy summary of a folder", "No", "Yes" },
                new string[] { "Cleaning at every level, custom cleaning and the checked result", "No", "Yes" },
                new string[] { "Setting author, copyright, date and location", "No", "Yes" },
                new string[] { "The Share folder, the Send to menu entry, presets and the history", "No", "Yes" },
                new string[] { "Files already cleaned (they are ordinary files, and yours)", "Yes", "Yes" },
            },
            delegate(int r, int c) { return c == 0 ? Kit.Fg : (c == 2 || r == 4) ? Kit.Good : Kit.Dim; },
            "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                table,
                Kit.T(
                    "A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that. The trial is the full app. After the trial Veil shows only a screen for entering a key, and the Share folder is no longer cleaned; the files it cleaned stay yours, and your presets and history are kept for when you decide.",
                    12, Kit.Faint, false, true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // The install button stays hidden until ShowPendingUpdate finds a pending update.
        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;

        Licensing.Changed += new Action(Render);
        Render();
    }

    /// <summary>
    /// The note is cleared before Render so that Render collapses it. Any update found by an
    /// earlier check is then shown again.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        LicenceStatus status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // A licensed state is shown in the good colour. Any other state that can still run uses
        // the accent colour, and one that cannot uses the watch colour.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good
            : status.CanRun ? Kit.Accent : Kit.Watch;

        string text;
        switch (status.State)
        {
            case LicenceState.Trial: text = "Everything works during the trial. After it ends, Veil stops working until a licence key is entered, and files put in the Share folder are no longer cleaned; your presets and history are kept."; break;
            case LicenceState.TrialExpired: text = "The trial has ended. Enter a licence key to carry on."; break;
            // Every state other than the two trial states shows the message carried by the status
            // itself.
            default: text = status.Message; break;
        }
        _message.Text = text;

        List<string> details = new List<string>();
        LicenceInfo? licence = status.Licence;
        if (licence != null)
        {
            // All detail sentences are joined with spaces into one paragraph. With no licence and
            // no rejected file, the list is empty and the paragraph is collapsed.
            details.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            if (licence.OfflineUntil.HasValue)
            {
                details.Add($"Works without reaching the licence server until {licence.OfflineUntil.Value.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can.");
            }
            else
            {
                details.Add("Works without reaching the licence server indefinitely.");
            }
        }
        if (status.LicenceFileRejected)
        {
            details.Add("A licence file on this PC was not genuine and was ignored.");
        }
        _detail.Text = string.Join(" ", details.ToArray());
        _detail.Visibility = details.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether licence information is present, not the state value. So any
        // status that carries a licence shows the owner actions instead of the key box.
        bool licensed = status.Licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Empty text hides the note. The problem flag picks the bad colour over the good one.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute must be true for a plain URL to open through the shell in the
            // default browser. Without it, Process.Start tries to run the URL as a program.
            // Failures are only logged.
            ProcessStartInfo startInfo = new ProcessStartInfo(url);
            startInfo.UseShellExecute = true;
            Process? process = Process.Start(startInfo);
            if (process != null)
            {
                process.Dispose();
            }
        }
        catch (Exception exception)
        {
            Veil.Core.Log.Write("Open link: " + exception.Message);
        }
    }

    private async Task Busy(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        // The flag is reset in finally, so an exception from the action cannot leave the page
        // refusing all later clicks.
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            Veil.Core.Log.Write("Licence action: " + exception.ToString());
            Say("Something went wrong: " + exception.Message, true);
        }
        finally
        {
            _busy = false;
        }
    }

    private Task Activate()
    {
        return Busy(async () =>
        {
            // Surrounding spaces are trimmed. An empty key gets a red note and no server call.
            string key = _key.Text.Trim();
            if (key == "")
            {
                Say("Enter your licence key first.", true);
                return;
            }
            // An earlier note is cleared before the request, so a stale message is not shown while
            // waiting.
            Say("", false);
            ActivationResult result = await Licensing.Client.ActivateAsync(key);
            if (result.Success)
            {
                // The key is cleared only on success, so a rejected key stays in the box for
                // correction.
                _key.Clear();
            }
            // The returned status is applied whether or not activation succeeded.
            Licensing.Set(result.Status);
            Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
        });
    }

    private Task Check()
    {
        return Busy(async () =>
        {
            CheckResult result = await Licensing.Client.RefreshAsync(true);
            Licensing.Set(result.Status);
            // An outcome outside these three cases leaves the note as it was.
            switch (result.Outcome)
            {
                case CheckOutcome.Refreshed:
                    Say("Confirmed with the licence server just now.", false);
                    break;
                case CheckOutcome.Unreachable:
                    Say("The licence server could not be reached, so nothing changed.", true);
                    break;
                case CheckOutcome.Refused:
                    Say(result.Status.Message, true);
                    break;
            }
        });
    }

    private Task Deactivate()
    {
        return Busy(async () =>
        {
            // The confirmation runs inside Busy, so other licence actions are ignored while the
            // question is open.
            if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Veil", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            bool ok = await Licensing.Client.DeactivateAsync();
            // The stored licence is reloaded and applied even when the server could not be
            // reached. The display then reflects what is actually on disk.
            Licensing.Reload();
            Licensing.Set(Licensing.Status);
            Say(ok
                ? "This PC is deactivated. The licence can now be used on another PC."
                : "The licence server could not be reached, so this PC is still activated.",
                !ok);
        });
    }

    private void ShowPendingUpdate()
    {
        UpdateInfo? update = Licensing.PendingUpdate;
        if (update == null)
        {
            return;
        }
        // The size is divided by 1048576, so 15728640 bytes reads "15.0 MB". TrimEnd removes the
        // trailing newline when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate()
    {
        return Busy(async () =>
        {
            // The previous result is dropped first, so a failed check cannot leave an install
            // button for an old update.
            _install.Visibility = Visibility.Collapsed;
            Licensing.PendingUpdate = null;
            try
            {
                UpdateCheck result = await Licensing.Client.CheckForUpdateAsync();
                Licensing.PendingUpdate = result.Update;
                if (result.Update != null)
                {
                    ShowPendingUpdate();
                    return;
                }
                // No update was offered. The entitled flag decides between a renewal notice and an
                // up-to-date message.
                if (!result.Entitled)
                {
                    _updateText.Text = "Version " + result.LatestVersion + " is out, but your licence's update period has ended. Renew at " + result.RenewUrl + " to get it. Version " + Licensing.Version + " keeps working.";
                }
                else
                {
                    _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
                }
            }
            catch (UpdateVerificationException error)
            {
                _updateText.Text = error.Message;
            }
            catch (MintUnreachableException)
            {
                _updateText.Text = "The update server could not be reached.";
            }
        });
    }

    private Task Install()
    {
        return Busy(async () =>
        {
            UpdateInfo? update = Licensing.PendingUpdate;
            if (update == null)
            {
                return;
            }
            try
            {
                // Progress<double> created on the UI thread posts each report back to it, so the
                // text can be set directly. p is treated as a fraction, so 0.42 shows "42%".
                IProgress<double> progress = new Progress<double>(delegate(double p) { _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%"; });
                string path = await Licensing.Client.DownloadUpdateAsync(update, progress);
                _updateText.Text = "Verified. Installing…";
                // The app quits only after the launch call returns. If the installer cannot be
                // started, the Win32Exception skips the quit and the app keeps running.
                Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);
                App.QuitForUpdate();
            }
            catch (UpdateVerificationException error)
            {
                _updateText.Text = error.Message;
            }
            catch (MintUnreachableException)
            {
                _updateText.Text = "The update could not be downloaded. Nothing was installed.";
            }
            catch (System.ComponentModel.Win32Exception)
            {
                _updateText.Text = "The installer could not be started. Nothing was installed.";
            }
        });
    }
}
