/*
 * Reusable WPF dialogs built on one base that lays out a title, a body and a right-aligned button
 * row, and closes with a true result only when the overridable Accept check passes. Each subclass
 * passes an empty StackPanel as the body to the base constructor, then fills it in a static
 * factory, so its own fields and controls exist before they are placed. The subclasses ask for a
 * name, choose what to do about a file that already exists, build a removal Plan from category
 * checkboxes with presets stored through Session.Data, and edit where cleaned files go. The
 * options controls either save every change at once or return a save action for the caller to run
 * after confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using Veil.Core;

namespace Veil.Ui;

/// <summary>
/// Base for the program's dialogs: a title, a body and a row of buttons, centred on the window
/// it was called from when that window is showing.
/// </summary>
public class Dialog : Window
{
    /// <summary>
    /// Protected so subclasses can add or rearrange buttons; its first child is always the cancel
    /// button the base constructor adds, which ExistsDialog relies on.
    /// </summary>
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 20, 0, 0) };

    /// <summary>
    /// A dialog owned by the given window if it is visible, otherwise centred on the screen.
    /// </summary>
    public Dialog(Window? owner, string title, UIElement body, string? confirm, double width = 600, string? cancel = null)
    {
        Title = "Veil";
        // A null or hidden owner leaves the dialog unowned and centred on the screen instead.
        Owner = owner is { IsVisible: true } ? owner : null;
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.Height;
        Width = width;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Kit.Bg;
        FontFamily = new("Segoe UI");
        UseLayoutRounding = true;

        // An explicit cancel label wins; otherwise it reads "Close" for a message with no confirm
        // button and "Cancel" when there is one.
        var cancelButton = Kit.Ghost(cancel ?? (confirm is null ? "Close" : "Cancel"));
        cancelButton.IsCancel = true;
        // With no confirm button, Enter and Esc both press this one; otherwise the accept button
        // below takes Enter.
        cancelButton.IsDefault = confirm is null;
        Buttons.Children.Add(cancelButton);

        if (confirm is not null)
        {
            var accept = new Button { Content = confirm, Margin = new(10, 0, 0, 0), IsDefault = true };
            accept.Click += (_, _) =>
            {
                // Setting DialogResult closes the window. When Accept returns false, the dialog
                // stays open with nothing changed.
                if (Accept()) DialogResult = true;
            };
            Buttons.Children.Add(accept);
        }

        Content = new Border
        {
            Background = Kit.Bg,
            Padding = new(24),
            Child = Kit.Stack(12, Kit.T(title, 17, bold: true), body, Buttons),
        };

        // The title bar is styled the same way as the main window's.
        SourceInitialized += (_, _) => MainWindow.TitleBar(this);
    }

    /// <summary>Validates the answer before it is accepted.</summary>
    protected virtual bool Accept() => true;

    /// <summary>A bordered panel that holds its children in a column.</summary>
    public static Border Box(params UIElement[] kids) => new()
    {
        Background = Kit.Panel,
        BorderBrush = Kit.Line,
        BorderThickness = new(1),
        CornerRadius = new(8),
        Padding = new(14, 12, 14, 12),
        Child = Kit.Stack(6, kids),
    };

    /// <summary>A message with a single Close.</summary>
    public static void Inform(Window owner, string title, string text) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim), null).ShowDialog();

    /// <summary>A question with Cancel and a confirming button.</summary>
    public static bool Confirm(Window owner, string title, string text, string confirm) =>
        new Dialog(owner, title, Kit.T(text, 13, Kit.Dim), confirm).ShowDialog() == true;
}

/// <summary>Asks for one line of text, with the rules under the box.</summary>
public sealed class NameDialog : Dialog
{
    /// <summary>
    /// Kept readonly, yet Ask still sets its Text through a nested object initializer on the field.
    /// </summary>
    private readonly TextBox _name = Kit.Input();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Watch);
    /// <summary>
    /// Returns a warning for the current value, or null when there is nothing to say.
    /// </summary>
    private readonly Func<string, string?> _warn;

    /// <summary>
    /// Private, so the dialog is only made through Ask, which fills the body after construction.
    /// </summary>
    private NameDialog(Window owner, string title, UIElement body, string confirm, Func<string, string?> warn)
        : base(owner, title, body, confirm, 520) => _warn = warn;

    /// <summary>
    /// Trimmed, so "  Holiday  " reads as "Holiday" both for the warning and for the returned
    /// answer.
    /// </summary>
    public string Value => _name.Text.Trim();

    /// <summary>The name to use, or null if it was cancelled.</summary>
    public static string? Ask(Window owner, string title, string lead, string initial, string confirm, Func<string, string?> warn)
    {
        var body = new StackPanel();
        var d = new NameDialog(owner, title, body, confirm, warn) { _name = { Text = initial } };
        // Hooked after the initializer has set the initial text, so the warning for that text is
        // shown by the explicit call below.
        d._name.TextChanged += (_, _) => d.ShowWarning();
        body.Children.Add(Kit.T(lead, 13, Kit.Dim));
        body.Children.Add(new Border { Height = 10 });
        body.Children.Add(d._name);
        d._note.Margin = new(0, 8, 0, 0);
        body.Children.Add(d._note);
        d.ShowWarning();

        // Focus and select-all wait for Loaded, so typing at once replaces the initial text.
        d.Loaded += (_, _) => { d._name.Focus(); d._name.SelectAll(); };
        return d.ShowDialog() == true ? d.Value : null;
    }

    private void ShowWarning()
    {
        // An empty value shows no warning, and the warn function is not consulted for it.
        var complaint = Value.Length == 0 ? null : _warn(Value);
        _note.Text = complaint ?? "";
        _note.Visibility = complaint is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only an empty or all-whitespace name is refused. A warning from the warn function does not
    /// block saving.
    /// </summary>
    protected override bool Accept() => Value.Length > 0;
}

/// <summary>
/// What to do about a file that is already there.
///
/// Returned as one value rather than two flags, together with whether the same answer applies
/// to the rest of the batch.
/// </summary>
public sealed class ExistsDialog : Dialog
{
    /// <summary>
    /// Ticked by default, so the first answer is carried to the rest of the batch unless unticked.
    /// </summary>
    private readonly CheckBox _all = Kit.Check("Do the same for every other file this happens to in this batch", true);
    private ExistsKind _what = ExistsKind.AddNumber;

    /// <summary>
    /// No confirm text is passed, so the base adds only the cancel button, labelled "Skip this
    /// file"; the choice buttons are added in Build.
    /// </summary>
    private ExistsDialog(Window owner, UIElement body) : base(owner, "A file of that name is already there", body, null, 700, "Skip this file") { }

    /// <summary>What to do, and whether it should be asked again for every file after this one.</summary>
    public static (ExistsKind what, bool forAll) Ask(Window owner, string path)
    {
        var d = Build(owner, path);
        // Any close without a true result gives Skip. This covers the Skip button, Esc and the
        // title bar. The checkbox is still read, so Skip can also apply to the whole batch.
        return d.ShowDialog() != true ? (ExistsKind.Skip, d._all.IsChecked == true) : (d._what, d._all.IsChecked == true);
    }

    public static ExistsDialog Build(Window owner, string path)
    {
        var body = new StackPanel();
        var d = new ExistsDialog(owner, body);
        // GetDirectoryName gives null for a root path, which is shown as an empty line.
        body.Children.Add(Box(Kit.T(Path.GetFileName(path), 14, bold: true), Kit.T(Path.GetDirectoryName(path) ?? "", 12, Kit.Dim)));
        body.Children.Add(new Border { Height = 10 });
        body.Children.Add(Kit.T("Veil never writes over a file without asking. What should happen?", 13, Kit.Dim));
        body.Children.Add(new Border { Height = 8 });
        body.Children.Add(d._all);

        var addNumber = new Button { Content = "Add a number", Margin = new(10, 0, 0, 0), IsDefault = true, ToolTip = "The new file is saved as \"name (2)\"; the one already there is left alone." };
        var replace = Kit.Ghost("Replace it (old file to the Recycle Bin)");
        replace.Margin = new(10, 0, 0, 0);
        addNumber.Click += (_, _) => { d._what = ExistsKind.AddNumber; d.DialogResult = true; };
        replace.Click += (_, _) => { d._what = ExistsKind.Replace; d.DialogResult = true; };
        ((Button)d.Buttons.Children[0]).IsDefault = false;   // Enter adds a number; skipping is Esc
        // In the right-aligned row the order reads Skip, Replace, Add a number, leaving the
        // default choice rightmost.
        d.Buttons.Children.Add(replace);
        d.Buttons.Children.Add(addNumber);
        return d;
    }
}

/// <summary>
/// What to remove from a copy, chosen category by category, with named presets.
/// </summary>
public sealed class CustomDialog : Dialog
{
    /// <summary>
    /// Filled in Ask from Layout; Value and Load walk this map, so it must be filled before either
    /// is used.
    /// </summary>
    private readonly Dictionary<Cat, CheckBox> _boxes = [];
    /// <summary>
    /// Ticked means remove, the inverse of the plan's KeepOrientation and KeepColour flags.
    /// </summary>
    private readonly CheckBox _orientation = Kit.Check("Also remove the orientation", false);
    private readonly CheckBox _colour = Kit.Check("Also remove the colour profile", false);
    private readonly TextBlock _warning = Kit.T("", 12.5, Kit.Watch);
    private readonly ComboBox _presets = new() { Width = 220 };

    private CustomDialog(Window owner, UIElement body) : base(owner, "Choose what to remove", body, "Use this", 760) { }

    /// <summary>The plan chosen, starting from <paramref name="current"/>, or null if it was cancelled.</summary>
    public static Plan? Ask(Window owner, Plan current)
    {
        var body = new StackPanel();
        var d = new CustomDialog(owner, body);

        var save = Kit.Ghost("Save as a preset…", () =>
        {
            // The names are read once per click and used by the warning closure, which compares
            // them without regard to case.
            var names = Session.Data!.Presets().Select(p => p.Name).ToList();
            var name = NameDialog.Ask(d, "Save as a preset", "The choice on this page is kept under this name, to be picked again later.",
                d._presets.SelectedItem as string ?? "", "Save",
                n => names.Contains(n, StringComparer.OrdinalIgnoreCase) ? "A preset of that name is already there: saving replaces it." : null);
            if (name is null) return;
            // Saves the current checkboxes under the chosen name, then reloads the list and
            // selects the entry that matches without regard to case.
            Session.Data.SavePreset(name, d.Value.Save());
            d.FillPresets();
            d._presets.SelectedItem = d._presets.Items.Cast<string>().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        });
        var delete = Kit.Ghost("Delete", () =>
        {
            // Nothing happens if no preset is selected or the confirmation is declined.
            if (d._presets.SelectedItem is not string name ||
                !Confirm(d, "Delete the preset?", $"\"{name}\" is deleted. Nothing else changes.", "Delete")) return;
            Session.Data!.DeletePreset(name);
            d.FillPresets();
        });
        d._presets.SelectionChanged += (_, _) =>
        {
            delete.IsEnabled = d._presets.SelectedItem is string;
            // Unlike saving, this lookup matches names exactly. Picking a preset overwrites every
            // checkbox with that preset's plan.
            if (d._presets.SelectedItem is string name && Session.Data!.Presets().FirstOrDefault(p => p.Name == name) is { } preset)
                d.Load(Plan.Load(preset.Plan));
        };
        body.Children.Add(Kit.Inline(10, Kit.T("Preset", 13, null, false, false), d._presets, save, delete));

        var groups = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new(0, 12, 0, 0) };
        foreach (var (band, cats) in Layout)
        {
            var kids = new List<UIElement> { Kit.T(Cats.Name(band), 13, bold: true), Kit.T(Cats.Explain(band), 12, Kit.Faint) };
            // The assignment both records the checkbox in _boxes and adds it to this group's box.
            foreach (var cat in cats) kids.Add(d._boxes[cat] = Kit.Check(Cats.Name(cat)));
            var box = Box([.. kids]);
            box.Margin = new(0, 0, 8, 8);
            groups.Children.Add(box);
        }
        body.Children.Add(groups);

        // Click fires only for the user's own ticks; Load calls Warn itself after setting the
        // boxes in code.
        d._orientation.Click += (_, _) => d.Warn();
        d._colour.Click += (_, _) => d.Warn();
        body.Children.Add(Box(Kit.T(Cats.Name(Group.Display), 13, bold: true), Kit.T(Cats.Explain(Group.Display), 12, Kit.Faint), d._orientation, d._colour, d._warning));

        // The list is filled and the boxes exist before the current plan is loaded, so Load finds
        // a checkbox for every laid-out category.
        d.FillPresets();
        delete.IsEnabled = false;
        d.Load(current);
        return d.ShowDialog() == true ? d.Value : null;
    }

    /// <summary>The choices on the page as a custom plan.</summary>
    public Plan Value
    {
        get
        {
            // Level is always Custom, and Remove holds each ticked category in the order of
            // _boxes.
            var plan = new Plan { Level = Level.Custom, Remove = [.. _boxes.Where(b => b.Value.IsChecked == true).Select(b => b.Key)] };
            // An unticked box keeps the item. Only an explicit tick removes it.
            plan.KeepOrientation = _orientation.IsChecked != true;
            plan.KeepColour = _colour.IsChecked != true;
            return plan;
        }
    }

    /// <summary>The groups, each with the categories it holds.</summary>
    private static readonly (Group Band, Cat[] Cats)[] Layout =
    [
        (Group.Location, [Cat.Gps, Cat.Place]),
        (Group.Device, [Cat.Device, Cat.Serial, Cat.Software]),
        (Group.People, [Cat.Owner, Cat.Author, Cat.Copyright, Cat.Faces, Cat.Keywords, Cat.Caption]),
        (Group.When, [Cat.DateTaken, Cat.DateOther]),
        (Group.Extras, [Cat.Thumbnail, Cat.Maker, Cat.History, Cat.Comment, Cat.Trailer, Cat.Other]),
        (Group.Details, [Cat.Technical]),
    ];

    private void Load(Plan plan)
    {
        // A category in plan.Remove with no checkbox here is not carried into Value.
        foreach (var (cat, box) in _boxes) box.IsChecked = plan.Remove.Contains(cat);
        _orientation.IsChecked = !plan.KeepOrientation;
        _colour.IsChecked = !plan.KeepColour;
        Warn();
    }

    private void Warn()
    {
        var lines = new List<string>();
        if (_orientation.IsChecked == true)
            lines.Add("Orientation is not private: it only says which way up the picture goes. Without it a photo taken with the phone held upright can display lying on its side.");
        if (_colour.IsChecked == true)
            lines.Add("The colour profile is not private: it says how the picture's colours are meant to look. Without it colours can come out dull or oversaturated, most of all in photos from recent phones.");
        _warning.Text = string.Join("\n", lines);
        // Both warnings can show at once, one per line. With neither ticked, the text is hidden.
        _warning.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void FillPresets()
    {
        _presets.Items.Clear();
        // Only the names are listed; the selection handler looks up a preset's plan by name when
        // it is picked.
        foreach (var preset in Session.Data.Presets()) _presets.Items.Add(preset.Name);
    }
}

/// <summary>
/// Where the cleaned files go, and whether timestamps are kept.
/// </summary>
public sealed class OptionsDialog : Dialog
{
    private OptionsDialog(Window owner, UIElement body) : base(owner, "Where the cleaned files go", body, "Save", 680) { }

    /// <summary>The controls, and a function that saves them. With <paramref name="changed"/>
    /// set, every change is saved at once.</summary>
    public static (StackPanel panel, Action save) Build(Action? changed = null)
    {
        // Read once. The locals below are the working copy that the controls change.
        var settings = Session.Data.LoadSettings();
        string where = settings.Where, folder = settings.Folder;
        var keepDates = settings.KeepDates;

        void Save()
        {
            // Settings are loaded again at save time, and only the three fields edited here are
            // overwritten.
            var s = Session.Data.LoadSettings();
            // Choosing "Folder" with no folder picked is saved as "Beside", so a missing folder
            // never becomes the target.
            s.Where = where == "Folder" && folder.Length == 0 ? "Beside" : where;
            s.Folder = folder;
            s.KeepDates = keepDates;
            Session.Data.SaveSettings(s);
        }

        var folderText = Kit.T("", 12.5, Kit.Dim);
        var choose = Kit.Ghost("Choose the folder…");
        void FromSettings()
        {
            folderText.Text = folder.Length > 0 ? folder : "No folder chosen yet.";
            // The folder button and its text show only while "Folder" is the choice.
            choose.Visibility = folderText.Visibility = where == "Folder" ? Visibility.Visible : Visibility.Collapsed;
        }

        var body = new StackPanel();
        // A fresh group name keeps these radio buttons grouped only with each other, even if two
        // such panels exist.
        var group = Guid.NewGuid().ToString();
        foreach (var (value, label, help) in new[]
        {
            ("Beside", "A \"Veil\" folder beside the originals", "The originals are not touched. Cleaned copies keep their names."),
            ("Folder", "A folder I choose", "The originals are not touched. Cleaned copies keep their names."),
            ("InPlace", "Clean in place", "The cleaned file takes the original's place. The original goes to the Recycle Bin first, so it can be got back."),
        })
        {
            // IsChecked is set before the Checked handler is attached, so building the panel
            // neither saves nor calls changed.
            var radio = new RadioButton { GroupName = group, IsChecked = where == value, Foreground = Kit.Fg, FontSize = 13, Margin = new(0, 6, 0, 0), Content = label };
            // In live mode, changed runs first and then the new choice is saved. Without changed,
            // nothing is saved until the returned action runs.
            radio.Checked += (_, _) => { where = value; FromSettings(); changed?.Invoke(); if (changed is not null) Save(); };
            body.Children.Add(radio);
            var helpText = Kit.T(help, 12, Kit.Faint);
            helpText.Margin = new(22, 1, 0, 0);
            body.Children.Add(helpText);
            if (value == "Folder")
            {
                // Placed right after the "Folder" help text, so the button and path sit under that
                // option.
                var row = Kit.Inline(10, choose, folderText);
                row.Margin = new(22, 6, 0, 0);
                body.Children.Add(row);
            }
        }
        choose.Click += (_, _) =>
        {
            var chosen = Kit.AskFolders("Folder for the cleaned copies", false);
            // Only a single chosen folder is taken. A null result or any other count leaves the
            // folder unchanged.
            if (chosen is { Length: 1 })
            {
                folder = chosen[0];
                FromSettings();
                if (changed is not null) Save();
            }
        };

        var dates = Kit.Check("Keep each file's dates on disk (created and modified)", keepDates);
        dates.Click += (_, _) =>
        {
            // Anything but a firm tick counts as not keeping the dates.
            keepDates = dates.IsChecked == true;
            if (changed is not null) Save();
        };
        var dateNote = Kit.T("Untick to set them to the moment of cleaning: the time a file was last modified is also a clue to when it was made.", 12, Kit.Faint);
        dateNote.Margin = new(22, 0, 0, 0);
        var overwrite = Kit.T("Veil never writes over a file that is already there without asking.", 12, Kit.Faint);

        // Sets the first visibility of the folder row from the loaded choice.
        FromSettings();
        // The caller decides when Save runs, unless live mode has already saved each change.
        return (Kit.Stack(10, body, Kit.Stack(0, dates, dateNote), overwrite), Save);
    }

    /// <summary>The standalone version. Returns true if saved.</summary>
    public static bool Show(Window owner)
    {
        var (panel, save) = Build();
        // Built without changed, so a cancel throws away every edit made in the dialog; only a
        // confirmed dialog reaches save.
        if (new OptionsDialog(owner, panel).ShowDialog() != true) return false;
        save();
        return true;
    }
}
