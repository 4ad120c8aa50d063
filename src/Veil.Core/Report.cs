namespace Veil.Core;

/// <summary>Everything found in one file.</summary>
public sealed class Report
{
    public string Path = "";
    public long Size;
    public FileKind Kind = FileKind.Unknown;
    /// <summary>The container format: "JPEG", "PNG", "TIFF".</summary>
    public string Format = "";
    public List<Field> Fields = [];
    public List<string> Notes = [];
    public byte[]? Thumbnail;
    /// <summary>True when the embedded thumbnail shows a different picture.</summary>
    public bool? ThumbDiffers;
    public double? Lat, Lon;
    /// <summary>False when nothing in this file can be stripped or changed.</summary>
    public bool CanClean = true;
    public bool CanEdit;
    /// <summary>Why Fix and clean lead with Show this file instead: the changes
    /// could not be applied, even though the file can be opened and sent on.</summary>
    public string? ViewOnly;
    public string? Problem;

    /// <summary>
    /// An empty key falls back to the display name.
    /// </summary>
    public void Add(Cat cat, string name, string value, string source, string key = "", bool fixedInPlace = false)
    {
        // Long values are cut at 600 characters and marked with an ellipsis.
        if (value.Length > 600) value = value[..600] + "…";
        // Cutting happens before cleaning, so a stored value is at most 601 characters (600 plus
        // the ellipsis).
        Fields.Add(new Field(cat, name, Clean(value), source, key.Length == 0 ? name : key, fixedInPlace));
    }

    /// <summary>Embedded data is not reliably UTF-8: Shift-JIS camera models are
    /// real. Replace undecodables rather than passing them to a renderer that
    /// discards the string at the first one.</summary>
    private static string Clean(string s)
    {
        // Control characters stop at the value: a bare CR in a caption starts
        // the next line in the table, and nobody meant that.
        s = s.Trim('\0', ' ', '\r', '\n', '\t');
        // The usual case has no control characters and is returned without copying.
        if (s.AsSpan().IndexOfAnyInRange('\0', '\x1f') < 0)
            return s;
        // Each control character becomes one space, so the length and the column positions stay as
        // they were.
        return string.Concat(s.Select(c => c < 0x20 ? ' ' : c));
    }

    public int Count(Group g) => Fields.Count(f => f.Group == g);
    public int Count(Cat c) => Fields.Count(f => f.Cat == c);
    public bool Has(Group g) => Fields.Any(f => f.Group == g);
    public bool Has(Cat c) => Fields.Any(f => f.Cat == c);
    /// <summary>
    /// Location means any field grouped as Location, whether or not Lat and Lon were read.
    /// </summary>
    public bool HasLocation => Has(Group.Location);
    /// <summary>Every field that is not a display setting, a shot detail or structure.</summary>
    public int Private => Fields.Count(f => f.Cat is not (Cat.Orientation or Cat.Colour or Cat.Technical or Cat.Structural));

    /// <summary>The fields a plan will remove.</summary>
    public IEnumerable<Field> Hit(Plan plan) => Fields.Where(f => plan.Removes(f.Cat));
}

public enum FileKind { Unknown, Photo, Raw, Video, Audio, Document }
