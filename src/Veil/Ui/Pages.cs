using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Veil.Ui;

/// <summary>
/// A page of the main window. A page that learns it is out of date while it is not on screen
/// is marked, and brought up to date when it is shown again.
/// </summary>
public abstract class PageBase : UserControl
{
    private bool _stale;

    public abstract string Title { get; }

    /// <summary>True for a page that fills the window and scrolls its own parts; the others scroll as a whole.</summary>
    public virtual bool Fills => false;

    /// <summary>Called each time the page is opened.</summary>
    public virtual void Shown() { }

    /// <summary>Shows the current state again.</summary>
    public virtual void Refresh() { }

    /// <summary>Marks the page as out of date.</summary>
    public void Invalidate() => _stale = true;

    /// <summary>Refreshes the page if it was marked out of date.</summary>
    public void CatchUp()
    {
        // The flag is cleared before Refresh, so an Invalidate arriving during Refresh marks the
        // page again for next time.
        if (!_stale) return;
        _stale = false;
        Refresh();
    }
}

/// <summary>Rows of text under named columns, each as wide as its share.</summary>
public sealed class Table : Grid
{
    private readonly (string Name, double Width, bool Right)[] _columns;

    public Table(params (string Name, double Width, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        // Builds the header straight away, with no placeholder text.
        SetRows([], null, "");
    }

    /// <summary>Shows the rows; <paramref name="colour"/> gives a cell's colour by row and column,
    /// and <paramref name="empty"/> stands in for a table with no rows.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? colour, string empty)
    {
        // Both cells and row definitions are cleared, so calling SetRows again rebuilds the table
        // rather than adding to it.
        Children.Clear();
        RowDefinitions.Clear();
        void Put(UIElement cell, int row, int column, int span = 1)
        {
            SetRow(cell, row);
            SetColumn(cell, column);
            SetColumnSpan(cell, span);
            Children.Add(cell);
        }
        TextBlock Cell(string text, int column, double size, Brush brush, bool bold)
        {
            var cell = Kit.T(text, size, brush, bold);
            cell.Margin = new Thickness(0, 5, 12, 5);
            cell.TextAlignment = _columns[column].Right ? TextAlignment.Right : TextAlignment.Left;
            return cell;
        }

        // Row 0 is the headers and row 1 is a one-pixel rule across all columns. Data therefore
        // starts at grid row 2, hence r + 2.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < _columns.Length; c++) Put(Cell(_columns[c].Name, c, 12, Kit.Dim, true), 0, c);
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Put(new Border { Height = 1, Background = Kit.Line }, 1, 0, _columns.Length);

        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells beyond the column count are dropped, and a short row leaves its last cells
            // empty.
            for (var c = 0; c < _columns.Length && c < rows[r].Length; c++)
                Put(Cell(rows[r][c], c, 13, colour?.Invoke(r, c) ?? Kit.Fg, false), r + 2, c);
        }
        // The placeholder shows only when there are no rows and the text is not empty. It spans
        // every column in row 2.
        if (rows.Count == 0 && empty.Length > 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var none = Kit.T(empty, 13, Kit.Faint);
            none.Margin = new Thickness(0, 10, 0, 4);
            Put(none, 2, 0, _columns.Length);
        }
    }
}

/// <summary>A figure with its label above it and a note under it.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _note;

    public Stat(string label, double size, bool bold)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value = Kit.T("–", size, null, bold, false));
        Children.Add(_note = Kit.T("", 12, Kit.Faint));
        _note.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows a figure, with a note under it when there is one, in a colour when one is given.</summary>
    public void Set(string value, string? note, Brush? colour)
    {
        _value.Text = value;
        _value.Foreground = colour ?? Kit.Fg;
        _note.Text = note ?? "";
        // The note is hidden for both null and empty text.
        _note.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
    }
}
