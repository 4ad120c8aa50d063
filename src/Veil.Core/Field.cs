namespace Veil.Core;

/// <summary>
/// One value found in a file. This is the whole interface between the reader
/// and everything users see.
/// </summary>
/// <param name="Cat">What it is about.</param>
/// <param name="Name">What a user would recognise, such as "Date taken".</param>
/// <param name="Value">The value itself, as a person would read it.</param>
/// <param name="Source">Where in the file it lives, for the curious.</param>
/// <param name="Key">A standard name tools look it up by, when there is one.</param>
public sealed record Field(Cat Cat, string Name, string Value, string Source, string Key, bool Fixed = false)
{
    /// <summary>
    /// Derived rather than stored, so it can never disagree with Cat.
    /// </summary>
    public Group Group => Cats.GroupOf(Cat);
}

/// <summary>Edits the user has asked for. Clearing and editing are one thing, because a photographer's name is easier to change than to delete.</summary>
public sealed class Edits
{
    /// <summary>The new author, where there should be one.</summary>
    public string? Author;
    /// <summary>The new copyright.</summary>
    public string? Copyright;
    /// <summary>A shift to apply to the date taken.</summary>
    public TimeSpan? ShiftDate;
    /// <summary>The date taken set to this one moment.</summary>
    public DateTime? SetDate;
    /// <summary>A new location.</summary>
    public (double Lat, double Lon)? Gps;

    /// <summary>
    /// A test for null, not for emptiness: an empty string is a real edit that clears the field.
    /// </summary>
    public bool Any => Author != null || Copyright != null || ShiftDate != null || SetDate != null || Gps != null;

    public string Describe()
    {
        // Plain sentences, because "Name: ''" tells the reader nothing.
        var steps = new List<string>();
        if (Author != null)
            steps.Add(Author.Length == 0 ? "clear the author" : $"set the author to \"{Author}\"");
        if (Copyright != null)
            steps.Add(Copyright.Length == 0 ? "clear the copyright" : $"set the copyright to \"{Copyright}\"");
        // SetDate wins. When both are given, only the fixed date is described.
        if (SetDate is { } set)
            steps.Add($"set the date taken to {set:d MMM yyyy HH:mm:ss}");
        else if (ShiftDate is { } shift)
            steps.Add("move the date taken " + (shift < TimeSpan.Zero ? "back" : "forward") + " by " +
                Fmt.Span(shift.Duration()));
        if (Gps is { } gps)
            steps.Add($"set the location to {Geo.Text(gps.Lat, gps.Lon)}");
        // No edits gives an empty string.
        return string.Join("; ", steps);
    }
}
