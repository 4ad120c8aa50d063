namespace Veil.Core;

/// <summary>
/// What to remove from a file. The levels are presets of this; the overlay lets
/// anyone change any choice without the name of the preset changing, which is
/// how Veil can say "Custom" plainly instead of silently laying a level over
/// someone's explicit decision.
/// </summary>
public sealed class Plan
{
    public Level Level = Level.Personal;
    /// <summary>
    /// These defaults must match Level.Personal above, or a new Plan would claim one level and do
    /// another.
    /// </summary>
    public HashSet<Cat> Remove = [.. Cats.Of(Level.Personal)];
    public bool KeepOrientation = true;
    public bool KeepColour = true;
    /// <summary>The user's chosen edits.</summary>
    public Edits? Edits;

    public static Plan For(Level level) => new()
    {
        Level = level,
        Remove = [.. Cats.Of(level)],
    };

    /// <summary>
    /// One idea of what a plan does to a file, shared by every path that renders
    /// the struck-out list. Structure is never removed: it is the bones of the
    /// picture. Orientation and colour go only when the user lets them go.
    /// </summary>
    public bool Removes(Cat c) => c switch
    {
        Cat.Structural => false,
        Cat.Orientation => !KeepOrientation,
        Cat.Colour => !KeepColour,
        _ => Remove.Contains(c),
    };

    /// <summary>
    /// Whether the copy changes a field, not merely whether the plan removes it:
    /// an edit changes a field without removing it.
    /// </summary>
    public bool RemovesCopy(Cat c) => Removes(c) || Edits is { } e && c switch
    {
        Cat.Author => e.Author != null,
        Cat.Copyright => e.Copyright != null,
        Cat.DateTaken => e.SetDate != null || e.ShiftDate != null,
        Cat.Gps => e.Gps != null,
        _ => false,
    };

    /// <summary>
    /// Nothing to remove and nothing to edit.
    /// </summary>
    public bool Idle => Remove.Count == 0 && KeepOrientation && KeepColour &&
        !(Edits is { Any: true });

    /// <summary>
    /// Sorted, so the same set always saves as the same text. Level and Edits are not saved. For
    /// example, {Place, Gps} with the colour profile removed saves as "Gps,Place|-colour".
    /// </summary>
    public string Save() => string.Join(",", Remove.Order().Select(c => c.ToString()))
        + (KeepOrientation ? "" : "|-orientation")
        + (KeepColour ? "" : "|-colour");

    public static Plan Load(string text)
    {
        // A loaded plan is always Custom. Unknown names are skipped, and Structural, Orientation
        // and Colour are ignored because only the flags govern them. Empty text gives an empty set
        // with both kept.
        var p = new Plan { Level = Level.Custom, Remove = [] };
        var parts = text.Split('|');
        foreach (var part in parts[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<Cat>(part, out var c) && c is not (Cat.Structural or Cat.Orientation or Cat.Colour))
                p.Remove.Add(c);
        // Flags are matched as whole parts, so their order does not matter.
        p.KeepOrientation = !parts.Contains("-orientation");
        p.KeepColour = !parts.Contains("-colour");
        return p;
    }

    public string Describe()
    {
        // EditOnly says this whatever Remove and the flags hold.
        if (Level == Level.EditOnly) return "Removes nothing.";
        var removed = Cats.All.Where(c => c is not (Cat.Structural or Cat.Orientation or Cat.Colour) && Removes(c))
            .Select(c => Cats.Name(c).ToLowerInvariant()).ToList();
        var kept = Cats.All.Where(c => c is not (Cat.Structural or Cat.Orientation or Cat.Colour) && !Removes(c))
            .Select(c => Cats.Name(c).ToLowerInvariant()).ToList();
        var text = removed.Count == 0 ? "Removes nothing."
            : "Removes: " + string.Join(", ", removed) + ".";
        if (kept.Count > 0) text += " Keeps: " + string.Join(", ", kept) + ".";
        // Always stated out loud: silently displaying a rotation is how people
        // end up re-cropping photos by hand.
        text += (KeepOrientation && KeepColour)
            ? " Orientation and colour profile are always kept, so the picture still displays correctly."
            : " " + (KeepOrientation ? "" : "Orientation is removed: a photo taken sideways may display sideways. ")
              + (KeepColour ? "" : "The colour profile is removed: colours may look wrong.");
        // Drops the trailing space left when orientation is removed but colour is kept.
        return text.Trim();
    }
}
