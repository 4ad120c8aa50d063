/*
 * Shows running totals and a per-batch table, both built from the rows returned by
 * Session.Data.Batches(500). Refresh recomputes the totals and the table together, and it runs
 * each time the page is shown and after the history is cleared. When Session raises a history
 * change, the page is marked stale and, if it is on screen, brought up to date at once.
 */
using System.Windows;
using System.Windows.Controls;
using Veil.Core;

namespace Veil.Ui;

/// <summary>
/// The history of cleaning batches: a counter per batch, numbers only, never a
/// file name unless the user chooses to keep them.
/// </summary>
public sealed class HistoryPage : PageBase
{
    public override string Title { get { return "History"; } }

    /// <summary>
    /// Each column is given as (header, relative width, flag). The flag is true for every count
    /// column and false for the three text columns.
    /// </summary>
    private readonly Table _table = new(
        ("When", 1.3, false), ("From", 1.0, false), ("Level", 1.1, false), ("Files", 0.6, true),
        ("Cleaned", 0.7, true), ("Had a location", 0.9, true), ("Items removed", 0.9, true), ("Skipped", 0.6, true));
    private readonly Stat _batches = new Stat("Batches", 24, true);
    private readonly Stat _files = new Stat("Files cleaned", 24, true);
    private readonly Stat _location = new Stat("Had a location", 24, true);
    private readonly Stat _items = new Stat("Items removed", 24, true);

    public HistoryPage()
    {
        Button clear = Kit.Ghost("Clear the history", () =>
        {
            if (!Dialog.Confirm(Window.GetWindow(this),
                "Clear the history?", "The list of past batches is emptied. No file is touched.", "Clear"))
            {
                return;
            }
            Session.Data.ClearHistory();
            Refresh();
        });
        clear.HorizontalAlignment = HorizontalAlignment.Right;

        TextBlock note = Kit.T(
            "Each batch is recorded as numbers only. File names are not kept unless you switch that on in Settings.",
            12.5, Kit.Faint, false, true);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Row(_batches, _files, _location, _items), 16),
            Kit.Card(Kit.Stack(12, Kit.Bar(note, clear, Kit.T("", 13, null, false, false)), _table), 16));

        // While the page is hidden, it is only marked stale here. Shown calls Refresh when the
        // page is next displayed.
        Session.HistoryChanged += delegate
        {
            Invalidate();
            if (IsVisible)
            {
                CatchUp();
            }
        };
    }

    public override void Shown()
    {
        Refresh();
    }

    public override void Refresh()
    {
        // The four totals are summed over the same rows the table lists, so the cards and the
        // table always agree. For example, two batches with Cleaned values of 3 and 5 show "8"
        // under Files cleaned.
        List<BatchRow> rows = Session.Data.Batches(500);
        _batches.Set(rows.Count.ToString("N0"), null, null);
        _files.Set(rows.Sum(r => r.Cleaned).ToString("N0"), null, null);
        _location.Set(rows.Sum(r => r.WithLocation).ToString("N0"), null, null);
        _items.Set(rows.Sum(r => r.FieldsRemoved).ToString("N0"), null, null);

        // Each batch becomes eight strings in column order. The null passes no per-cell colour
        // choice, and the last argument is the text shown when there are no rows.
        _table.SetRows(
            rows.Select(r => new[]
            {
                Fmt.Date(Fmt.Local(r.Ts)), r.Source, r.Level,
                r.Files.ToString("N0"), r.Cleaned.ToString("N0"), r.WithLocation.ToString("N0"),
                r.FieldsRemoved.ToString("N0"), r.Skipped.ToString("N0"),
            }).ToList(),
            null, "No batches yet. Each one is listed here once it has run.");
    }
}
