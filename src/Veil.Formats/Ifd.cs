using System.Collections.Generic;

namespace Veil.Formats;

/// <summary>An IFD entry, either parsed from a file or created for one we write.</summary>
public sealed class IfdEntry
{
    public ushort Tag, Type;
    public uint Count;
    /// <summary>File position of this entry's 12 bytes, when it was read from a file.</summary>
    public long Pos;
    /// <summary>For data entries: where its value lives in the file. For an IFD pointer: where the child IFD starts.</summary>
    public long DataPos;
    public long Size;
    /// <summary>
    /// The raw four-byte value field of the entry.
    /// </summary>
    public byte[] V4 = new byte[4];
    /// <summary>Child IFDs of a pointer-type entry (ExifIFD, GPS, SubIFDs).</summary>
    public List<Ifd>? Children;

    /// <summary>
    /// Four bytes or fewer fit in the entry's own value field.
    /// </summary>
    public bool Inline => Size <= 4;
}

public sealed class Ifd
{
    public IfdKind Kind;
    public long Pos;
    /// <summary>The next IFD in the chain, or null.</summary>
    public Ifd? Next;
    public List<IfdEntry> Entries = new();
    /// <summary>
    /// A repeated tag yields only its first entry.
    /// </summary>
    public IfdEntry? Find(ushort tag) => Entries.Find(e => e.Tag == tag);
}
