using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Veil.Core;

namespace Veil.Ui;

/// <summary>Set an author, a copyright, a date, or move the date.</summary>
public sealed class EditDialog : Dialog
{
    private readonly CheckBox _author = Kit.Check("Author", false), _copyright = Kit.Check("Copyright", false), _shift = Kit.Check("Move the date taken", false),
        _set = Kit.Check("Set the date taken to", false), _gps = Kit.Check("Location", false);
    private readonly TextBox _authorText = Kit.Input(300, "Leave empty to clear the author");
    private readonly TextBox _copyrightText = Kit.Input(300, "Leave empty to clear the copyright");
    private readonly TextBox _days = Kit.Input(50, ""), _hours = Kit.Input(50, ""), _minutes = Kit.Input(50, "");
    private readonly TextBox _date = Kit.Input(190, "Year-month-day hours:minutes:seconds");
    private readonly TextBox _coords = Kit.Input(260, "Latitude, longitude in decimal degrees, such as 48.85837, 2.294481");
    private readonly ComboBox _direction = new() { Width = 110 };
    private readonly TextBlock _problem = Kit.T("", 12.5, Kit.Bad, wrap: true);
    private Edits? _value;

    private EditDialog(Window owner, UIElement body) : base(owner, "Set author, date and location", body, "Write to the files", 700) { }

    protected override bool Accept()
    {
        int N(TextBox g) => int.TryParse(g.Text.Trim(), out var n) ? Math.Abs(n) : 0;
        var e = new Edits();

        if (_author.IsChecked == true)    e.Author    = _authorText.Text.Trim();
        if (_copyright.IsChecked == true) e.Copyright = _copyrightText.Text.Trim();

        if (_set.IsChecked == true)
        {
            var date = _date.Text.Trim();
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) &&
                !DateTime.TryParse(date, out dt))
                return Fail("The date could not be read. Write it like 2026-03-14 15:09:26.");
            e.SetDate = dt;
        }
        else if (_shift.IsChecked == true)
        {
            var step = new TimeSpan(N(_days), N(_hours), N(_minutes), 0);
            if (step == TimeSpan.Zero) return Fail("Say how far to move the date: days, hours or minutes.");
            e.ShiftDate = _direction.SelectedIndex == 1 ? -step : step;
        }

        if (_gps.IsChecked == true)
        {
            var fix = Geo.Parse(_coords.Text);
            if (fix is null) return Fail("The coordinates could not be read. Write latitude and longitude as two decimal numbers, such as 48.85837, 2.294481 (south and west are negative).");
            e.Gps = fix;
        }

        if (!e.Any) return Fail("Tick at least one thing to write.");
        _value = e;
        return true;
    }

    private bool Fail(string why) { _problem.Text = why; _problem.Visibility = Visibility.Visible; return false; }

    public static Edits? Show(Window owner, IReadOnlyList<Item> targets)
    {
        var body = new StackPanel();
        var dialog = new EditDialog(owner, body);
        dialog._direction.Items.Add("forward");
        dialog._direction.Items.Add("back");
        dialog._direction.SelectedIndex = 0;
        dialog._date.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        dialog._problem.Visibility = Visibility.Collapsed;

        // Moving the date and setting it exclude each other.
        // Checked, not Click: typing a date ticks its box in code, and that must untick the other one too.
        dialog._shift.Checked += (_, _) => dialog._set.IsChecked = false;
        dialog._set.Checked   += (_, _) => dialog._shift.IsChecked = false;
        foreach (var (box, text) in new[] { (dialog._author, dialog._authorText), (dialog._copyright, dialog._copyrightText), (dialog._set, dialog._date), (dialog._gps, dialog._coords) })
        { text.TextChanged += (_, _) => box.IsChecked = true; }

        var photos  = targets.Count(t => t.Report.CanEdit && t.Report.Kind == FileKind.Photo);
        var others  = targets.Count(t => t.Report.CanEdit && t.Report.Kind == FileKind.Document);
        var left    = targets.Count - photos - others;

        UIElement Line(CheckBox box, params UIElement[] rest)
        {
            box.Width = 170; box.Margin = new Thickness(0);
            var row = Kit.Inline(8, new UIElement[] { box }.Concat(rest).ToArray());
            row.Margin = new Thickness(0, 10, 0, 0);
            return row;
        }

        body.Children.Add(Kit.T($"Writes into " +
            $"{Fmt.Count(targets.Count, "file", "files")}" +
            (left > 0 ? $"; {Fmt.Count(left, "of them is", "of them are")} of a kind nothing can be written into and will be skipped" : "") +
            ". Everything works for JPEG, PNG, WebP and TIFF photos; for PDF and Office documents only the author can be set. " +
            "As always, the result is a copy unless you chose to clean in place.", 13, Kit.Dim, wrap: true));

        body.Children.Add(Line(dialog._author,    dialog._authorText));
        body.Children.Add(Line(dialog._copyright, dialog._copyrightText));
        body.Children.Add(Line(dialog._shift,     dialog._direction, Kit.T("by", 12.5, Kit.Dim), dialog._days, Kit.T("days", 12.5, Kit.Dim), dialog._hours, Kit.T("hours", 12.5, Kit.Dim), dialog._minutes, Kit.T("minutes", 12.5, Kit.Dim)));
        body.Children.Add(Line(dialog._set,       dialog._date));
        body.Children.Add(Line(dialog._gps,       dialog._coords));

        var note = Kit.T("Moving the date is for a camera whose clock was wrong or set to another time zone; every photo moves by the same amount. " +
                   "A location typed here replaces the whole of the old one. Other copies of the same value inside the file (in its XMP or IPTC block) are removed, " +
                   "so that they cannot disagree with what you write.", 12, Kit.Faint, wrap: true);
        note.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(note);
        dialog._problem.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(dialog._problem);

        return dialog.ShowDialog() == true ? dialog._value : null;
    }
}

/// <summary>A batch that went well, went less well, was refused, or was stopped.</summary>
public sealed class ResultDialog : Dialog
{
    private ResultDialog(Window owner, string title, UIElement body) : base(owner, title, body, null, 800) { }

    public static void Show(Window owner, BatchReport report) => Build(owner, report).ShowDialog();

    private static StackPanel Figure(string label, string value, Brush colour)
    {
        var p = new StackPanel();
        p.Children.Add(Kit.T(label, 12, Kit.Dim));
        p.Children.Add(Kit.T(value, 22, colour, bold: true));
        return p;
    }

    /// <summary>
    /// What the cleaned files just written still carry of what was asked to be removed,
    /// said as numbers.
    /// </summary>
    public static string Verified(BatchReport report)
    {
        var outputs = report.Results.Where(r => r.After is not null && r.Outcome is Outcome.Cleaned or Outcome.Partly or Outcome.Copied or Outcome.NothingToDo).ToList();
        if (outputs.Count == 0) return "";
        // Only the headline groups the batch was asked to remove.
        var wanted = Cats.Groups.Where(g => Cats.All.Any(c => Cats.GroupOf(c) == g && report.Plan.Removes(c))).ToList();
        if (wanted.Count == 0) return "";
        return "Checked by reading " +
               (outputs.Count == 1 ? "the cleaned file" : $"all {outputs.Count:N0} cleaned files") +
               " again: " + string.Join(", ", wanted.Select(g => $"{report.Left(g):N0} {GroupWord(g)} {(report.Left(g) == 1 ? "field" : "fields")}")) +
               (wanted.Sum(report.Left) == 1 ? " remains." : " remain.");
    }

    public static ResultDialog Build(Window owner, BatchReport report)
    {
        // Writing an author or a date is a success even though nothing has been removed.
        var editing = report.Plan.Level == Level.EditOnly;

        var parts = new List<UIElement>();
        parts.Add(Dialog.Box(Kit.Row(
            Figure(editing ? "Written" : "Cleaned", report.Cleaned.ToString("N0"), report.Cleaned > 0 ? Kit.Good : Kit.Dim),
            Figure("Nothing to remove", report.Untouched.ToString("N0"), Kit.Dim),
            Figure("Skipped", report.Skipped.ToString("N0"), report.Skipped > 0 ? Kit.Watch : Kit.Dim),
            Figure("Items removed", report.FieldsRemoved.ToString("N0"), Kit.Fg))));

        var verified = Verified(report);
        if (verified.Length > 0)
            parts.Add(Kit.T(verified, 13.5,
                report.Partly == 0 && Cats.Groups.Sum(report.Left) == 0 ? Kit.Good : Kit.Watch, bold: true, wrap: true));

        if (editing && report.Plan.Edits is { } made)
            parts.Add(Kit.T("Written: " + made.Describe() + ".", 13, Kit.Dim, wrap: true));

        void Section(string heading, Brush colour, IEnumerable<(string name, string why)> rows)
        {
            var list = rows.ToList();
            if (list.Count == 0) return;
            var panel = new StackPanel();
            foreach (var g in list.GroupBy(r => r.why))
            {
                panel.Children.Add(new TextBlock { Text = $"{g.Count():N0} × {g.Key}", Foreground = Kit.Fg, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) });
                foreach (var r in g.Take(8)) panel.Children.Add(Kit.T(r.name, 12, Kit.Dim));
                if (g.Count() > 8) panel.Children.Add(Kit.T($"…and {g.Count() - 8:N0} more", 12, Kit.Faint));
            }
            var scroll = new ScrollViewer { Content = panel, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            parts.Add(Kit.T(heading, 13, colour, bold: true, wrap: true));
            parts.Add(Dialog.Box(scroll));
        }

        Section("Could not be removed (still in the cleaned file)", Kit.Watch,
            report.Results.Where(r => r.After is not null).SelectMany(r => r.Remaining.Select(f => f.Name).Distinct()
                .Select(n => (Path.GetFileName(r.Output ?? r.Source), n))));

        // One row per file: if a file is missing or is busy, that is what it says. Counting
        // every group blamed on it would report five problems that are one.
        Section("Skipped (the batch carried on without them; nothing was changed)", Kit.Watch,
            report.Results.Where(r => r.Outcome is Outcome.Skipped or Outcome.Failed).Select(r => (r.Source, r.Why)));

        Section("Left in the files on purpose: content, not metadata", Kit.Watch,
            report.Results.Where(r => r.Outcome is Outcome.Cleaned or Outcome.Partly or Outcome.Copied or Outcome.NothingToDo).SelectMany(r =>
                r.Before!.Notes.Select(n => (Path.GetFileName(r.Source), n[..Math.Min(n.Length, n.IndexOf(':') is var i && i > 0 ? i : Math.Min(n.Length, 40))]))));

        var renamed = Kit.T("", 12.5, Kit.Good, wrap: true);
        renamed.Visibility = Visibility.Collapsed;
        var limits = new StackPanel();
        limits.Children.Add(Kit.T("What cleaning cannot do", 13, null, bold: true));
        limits.Children.Add(Kit.T("Veil removes what is hidden inside a file. It does not blur faces, number plates, street signs or anything else that can be " +
                                   "seen in the picture itself. And a file's name can give things away too.", 12.5, Kit.Dim, wrap: true));

        if (report.Options.Where != Dest.InPlace && report.Results.Any(r => r.Output is not null))
        {
            var rename = Kit.Ghost("Rename the cleaned copies to neutral names (photo-001, …)");
            rename.HorizontalAlignment = HorizontalAlignment.Left;
            rename.Margin = new Thickness(0, 8, 0, 0);
            rename.Click += (_, _) =>
            {
                var n = Cleaner.Neutral(report);
                rename.IsEnabled = false;
                renamed.Text = "Renamed " + Fmt.Count(n, "cleaned copy", "cleaned copies") + ". The originals keep their names.";
                renamed.Visibility = Visibility.Visible;
            };
            limits.Children.Add(rename);
            limits.Children.Add(renamed);
        }
        parts.Add(Dialog.Box(limits));

        var title = report.Cancelled ? "The batch was cancelled"
            : report.Cleaned == 0 && report.Untouched == 0 ? "Nothing could be done"
            : editing ? "The files are written"
            : "Cleaning is finished";

        var dialog = new ResultDialog(owner, title, Kit.Stack(12, parts.ToArray()));
        var folder = report.OutputFolder;
        if (folder is not null && Directory.Exists(folder))
        {
            var open = new Button { Content = "Open the output folder", Margin = new Thickness(10, 0, 0, 0) };
            open.Click += (_, _) => Kit.OpenPath(folder);
            dialog.Buttons.Children.Add(open);
        }
        return dialog;
    }

    internal static string GroupWord(Group g) => g switch
    {
        Group.Location => "location",
        Group.Device => "device",
        Group.People => "people",
        Group.When => "date",
        Group.Extras => "hidden-extra",
        Group.Display => "orientation and colour",
        _ => "detail",
    };
}
