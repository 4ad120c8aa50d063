namespace Veil.Formats;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Veil.Core;

/// <summary>A tagged image file structure, common to TIFF, EXIF, EXR camera files and so on.</summary>
public sealed class Tiff
{
    private readonly Stream _s;
    private readonly long _base;
    private readonly long _limit;
    private readonly bool _isFile;
    private readonly bool _canGrow;
    private IfdKind _rootKind;

    const string DateFormat = "yyyy:MM:dd HH:mm:ss";

    public bool BE { get; private set; }
    public Ifd First { get; private set; }
    public bool Changed { get; private set; }

    Tiff(Stream s, long @base, long length, bool isFile, bool canGrow)
    {
        _s = s; _base = @base; _limit = @base + length; _isFile = isFile; _canGrow = canGrow;
    }

    /// <summary>
    /// A growable stream may already have data appended past the original length.
    /// </summary>
    long End => _canGrow ? _s.Length : _limit;

    public static Tiff Parse(Stream s, long @base, long length, bool isFile = false, bool canGrow = false, IfdKind rootKind = IfdKind.Main)
    {
        var t = new Tiff(s, @base, length, isFile, canGrow) { _rootKind = rootKind };
        t.Load();
        return t;
    }

    /// <summary>Whether bytes might begin a TIFF.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> b)
        => b.Length >= 8 &&
           ((b[0] == 'I' && b[1] == 'I') || (b[0] == 'M' && b[1] == 'M')) &&
           Bin.U16(b, 2, b[0] == 'M') is 42 or 0x55 or 0x4F52 or 0x5352;

    void Load()
    {
        First = null;
        if (_limit - _base < 8) throw new VeilException("The block is too short to hold anything.");
        var head = Bin.Read(_s, _base, 8);
        if (head[0] == 'I' && head[1] == 'I') BE = false;
        else if (head[0] == 'M' && head[1] == 'M') BE = true;
        else throw new VeilException("The block does not begin the way TIFF and EXIF data must.");
        ushort magic = Bin.U16(head, 2, BE);
        if (magic == 43) throw new VeilException("This is a BigTIFF file, which Veil does not handle.");
        if (magic != 42 && magic != 0x55 && magic != 0x4F52 && magic != 0x5352)
            throw new VeilException("The block does not begin the way TIFF and EXIF data must.");
        var seen = new HashSet<long>();
        Ifd tail = null;
        long off = Bin.U32(head, 4, BE);
        // The cap, together with the seen set in ReadIfd, stops a looping or endless chain.
        for (int n = 0; off != 0 && n < 4096; n++)
        {
            // The first directory takes the kind asked for. Later ones are further pages in a
            // standalone file and a preview in embedded data.
            var ifd = ReadIfd(off, n == 0 ? _rootKind : _isFile ? IfdKind.Main : IfdKind.Thumb, seen, 0, out long next);
            if (ifd == null) break;
            if (tail == null) First = ifd; else tail.Next = ifd;
            tail = ifd; off = next;
        }
        if (First == null) throw new VeilException("The block's table of contents is damaged.");
    }

    Ifd ReadIfd(long offset, IfdKind kind, HashSet<long> seen, int depth, out long next)
    {
        next = 0;
        long p = _base + offset;
        // Offsets below 8 would land in the header. The seen set holds absolute positions, so a
        // directory reached a second time, by the chain or by a pointer, yields null. Depth bounds
        // nesting.
        if (offset < 8 || p + 2 > End || depth > 4 || !seen.Add(p)) return null;
        ushort n = Bin.U16(Bin.Read(_s, p, 2), 0, BE);
        if (n > 2000 || p + 2 + 12 * (long)n > End) return null;
        var raw = Bin.Read(_s, p + 2, 12 * n);
        var dir = new Ifd { Kind = kind, Pos = p };
        for (int i = 0; i < n; i++)
        {
            var e = new IfdEntry
            {
                Tag = Bin.U16(raw, i * 12, BE),
                Type = Bin.U16(raw, i * 12 + 2, BE),
                Count = Bin.U32(raw, i * 12 + 4, BE),
                Pos = p + 2 + 12 * i,
            };
            raw.AsSpan(i * 12 + 8, 4).CopyTo(e.V4);
            // Unknown types are given four bytes, the width of the value field. For example, type
            // 3 with a count of 3 takes 6 bytes, so its value lies elsewhere, at an offset.
            int unit = e.Type < TypeSize.Length ? TypeSize[e.Type] : 0;
            e.Size = unit == 0 ? 4 : unit * e.Count;
            e.DataPos = e.Inline ? e.Pos + 8 : _base + Bin.U32(e.V4, 0, BE);
            // Values that point outside the block are not trusted.
            if (!e.Inline && (e.DataPos < _base + 8 || e.DataPos + e.Size > End))
            { e.Size = 0; e.DataPos = e.Pos + 8; e.Type = 0; }
            // Type 0 now marks such an entry. Text reports it as unreadable, and Data returns
            // nothing for it.
            dir.Entries.Add(e);

            // Sub-picture pointers are followed only in standalone files.
            IfdKind? child = (kind, e.Tag) switch
            {
                (IfdKind.Main, Tags.ExifIfd) => IfdKind.Exif,
                (IfdKind.Main, Tags.GpsIfd) => IfdKind.Gps,
                (IfdKind.Exif, Tags.InteropIfd) => IfdKind.Interop,
                (IfdKind.Sub, Tags.SubIfds) when _isFile => IfdKind.Sub,
                (IfdKind.Main, Tags.SubIfds) when _isFile => IfdKind.Sub,
                _ => null,
            };
            // Only pointers of type 4 or 13 are followed, and only from their first 256 bytes, so
            // there are at most 64 children.
            if (child != null && e.Type is 4 or 13 && e.Size > 0)
            {
                var pointers = Bin.Read(_s, e.DataPos, (int)Math.Min(e.Size, 256));
                for (int q = 0; q + 4 <= pointers.Length; q += 4)
                {
                    var sub = ReadIfd(Bin.U32(pointers, q, BE), child.Value, seen, depth + 1, out _);
                    if (sub != null) (e.Children ??= new()).Add(sub);
                }
            }
        }
        // When the next offset would lie past the end it stays 0, which ends the chain.
        if (p + 2 + 12 * n + 4 <= End)
            next = Bin.U32(Bin.Read(_s, p + 2 + 12 * n, 4), 0, BE);
        return dir;
    }

    /// <summary>The main directories, in order.</summary>
    public IEnumerable<Ifd> Chain()
    {
        for (var i = First; i != null; i = i.Next) yield return i;
    }

    IEnumerable<Ifd> All(Ifd from = null)
    {
        foreach (var i in from is null ? Chain() : new[] { from })
        {
            yield return i;
            foreach (var e in i.Entries)
                if (e.Children != null) foreach (var c in e.Children)
                    foreach (var j in All(c)) yield return j;
        }
    }

    public Ifd Of(IfdKind kind) => All().FirstOrDefault(i => i.Kind == kind);

    /// <summary>
    /// Reads at most 16 MiB by default. An entry with no size gives an empty array.
    /// </summary>
    public byte[] Data(IfdEntry e, int max = 16 << 20)
        => e.Size > 0 ? Bin.Read(_s, e.DataPos, (int)Math.Min(e.Size, max)) : [];

    /// <summary>A camera manufacturer's private section, which Veil never opens.</summary>
    public bool HasMakerNote => Of(IfdKind.Exif)?.Find(Tags.MakerNote) != null;

    /// <summary>Whether every directory is free of entries.</summary>
    public bool Empty => All().All(i => i.Entries.Count == 0);

    uint[] Numbers(IfdEntry e, int max = 64)
    {
        // Up to max values of at most 8 bytes each are read. Only 1-, 2- and 4-byte types become
        // numbers, and signed ones are reinterpreted by the caller.
        var data = Data(e, max * 8);
        int unit = e.Type < TypeSize.Length ? TypeSize[e.Type] : 0;
        if (unit is not (1 or 2 or 4)) return [];
        var values = new uint[data.Length / unit];
        for (int i = 0; i < values.Length; i++)
            values[i] = unit switch { 2 => Bin.U16(data, i * 2, BE), 1 => data[i], _ => Bin.U32(data, i * 4, BE) };
        return values;
    }

    double[] Rationals(IfdEntry e)
    {
        if (e.Type is not (5 or 10)) return [];
        var data = Data(e, 128);
        var values = new double[data.Length / 8];
        for (int i = 0; i < values.Length; i++)
        {
            // Type 10 is signed, so both halves are read as int.
            double a = e.Type == 5 ? Bin.U32(data, i * 8, BE) : (int)Bin.U32(data, i * 8, BE);
            double b = e.Type == 5 ? Bin.U32(data, i * 8 + 4, BE) : (int)Bin.U32(data, i * 8 + 4, BE);
            // A zero denominator gives 0 rather than infinity or NaN.
            values[i] = b == 0 ? 0 : a / b;
        }
        return values;
    }

    /// <summary>A string in the character code named at its head.</summary>
    static string Charset(byte[] d)
    {
        if (d.Length < 8) return Bin.Text(d);
        string code = Bin.Ascii(d.AsSpan(0, 8)).TrimEnd('\0', ' ');
        var body = d.AsSpan(8);
        return code switch
        {
            "UNICODE" => (body.Length >= 2 && body[0] == 0 && body[1] != 0 ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(body),
            "ASCII" or "JIS" or "" => Bin.Text(body),
            _ => Bin.Text(d),
        };
    }

    /// <summary>What an entry holds, written out plainly.</summary>
    public string Text(IfdKind kind, IfdEntry e)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (e.Type == 0) return "(unreadable)";
        if (kind == IfdKind.Main && e.Tag == Tags.Orientation)
            return Tags.OrientationText((int)Numbers(e, 64).FirstOrDefault());
        if (e.Tag is >= 40091 and <= 40095 && kind == IfdKind.Main)
            return Encoding.Unicode.GetString(Data(e, 4096));
        if (e.Tag == Tags.UserComment || (kind == IfdKind.Gps && e.Tag is 27 or 28))
            return Charset(Data(e, 4096));
        if (kind == IfdKind.Gps && e.Tag == Tags.GpsVersion)
            return string.Join(".", Numbers(e, 64));
        if (kind == IfdKind.Gps && e.Tag == 7)
        {
            var t = Rationals(e);
            // Three rationals are read as hours, minutes and seconds. Anything else falls through
            // to the general cases.
            if (t is [var th, var tm, var ts]) return string.Create(inv, $"{th:00}:{tm:00}:{ts:00.##} UTC");
        }
        if (e.Tag is 36864 or 40960)
            return Bin.Text(Data(e, 16));
        switch (e.Type)
        {
            case 2: return Bin.Text(Data(e, 4096));
            case 5 or 10:
                return string.Join(", ", Rationals(e).Select(v => v.ToString("0.######", inv)));
            // Integer lists longer than 16 fall to the default and show as raw bytes or a size.
            case 1 or 3 or 4 or 13 when e.Count <= 16:
                return string.Join(", ", Numbers(e, 64));
            case 6 or 8 or 9 when e.Count <= 16:
                // Values come back unsigned, and these casts restore the sign, so a type 6 byte of
                // 0xFF shows as -1.
                return string.Join(", ", Numbers(e, 64).Select(v => e.Type == 6 ? unchecked((short)(sbyte)v) : e.Type == 8 ? (int)(short)v : (int)v));
            default:
                return e.Size <= 64 ? Bin.Blob(Data(e, 64)) : Fmt.Size(e.Size);
        }
    }

    /// <summary>Where the image was taken, when the record gives it.</summary>
    public (double Lat, double Lon)? Position()
    {
        var g = Of(IfdKind.Gps);
        var la = g?.Find(2); var lo = g?.Find(4);
        if (la == null || lo == null) return null;
        // Degrees, minutes and seconds are added up. For example, 48, 51 and 23.76 give about
        // 48.8566.
        double Deg(IfdEntry e) { var a = Rationals(e); return a.Length < 1 ? double.NaN : a[0] + (a.Length > 1 ? a[1] / 60 : 0) + (a.Length > 2 ? a[2] / 3600 : 0); }
        double lat = Deg(la), lon = Deg(lo);
        if (double.IsNaN(lat) || double.IsNaN(lon)) return null;
        // A missing reference leaves the value positive.
        if (g.Find(1) is { } s1 && Bin.Text(Data(s1, 4)).StartsWith('S')) lat = -lat;
        if (g.Find(3) is { } s2 && Bin.Text(Data(s2, 4)).StartsWith('W')) lon = -lon;
        return (lat, lon);
    }

    /// <summary>The orientation flag, 0 when it is not given.</summary>
    public int Orientation
    {
        get { var e = First?.Find(Tags.Orientation); return e == null ? 0 : (int)Numbers(e, 64).FirstOrDefault(); }
    }

    /// <summary>The embedded preview picture as a standalone JPEG, when there is one.</summary>
    public byte[] Thumbnail()
    {
        var first = Chain().FirstOrDefault(i => i.Kind == IfdKind.Thumb);
        var off = first?.Find(Tags.ThumbOffset); var len = first?.Find(Tags.ThumbLength);
        if (off == null || len == null) return null;
        long at = _base + Numbers(off, 64).FirstOrDefault();
        long size = Numbers(len, 64).FirstOrDefault();
        // The preview is accepted only when it is 4 bytes to 4 MiB, lies inside the block and
        // starts with the JPEG marker FF D8.
        if (size < 4 || size > 4 << 20 || at + size > End) return null;
        var data = Bin.Read(_s, at, (int)size);
        return data[0] == 0xFF && data[1] == 0xD8 ? data : null;
    }

    IEnumerable<(long Pos, long Size)> Pixels(Ifd ifd)
    {
        foreach (var (os, sz) in new[] { (273, 279), (324, 325), (0x201, 0x202) })
        {
            var o = ifd.Find((ushort)os); var s = ifd.Find((ushort)sz);
            if (o is null || s is null) continue;
            // Offsets and sizes are paired by position, and extra values in the longer list are
            // ignored. Offsets count from the block's start.
            foreach (var (a, b) in Numbers(o, 1 << 20).Zip(Numbers(s, 1 << 20)))
                yield return (_base + a, b);
        }
    }

    /// <summary>Adds the regions belonging to one directory and the visible frames within it.</summary>
    void Ranges(Ifd ifd, List<(long Pos, long Size)> into, bool deep = true)
    {
        // A directory's own region is a 2-byte count, 12 bytes per entry and a 4-byte next offset.
        into.Add((ifd.Pos, 2 + 12 * ifd.Entries.Count + 4));
        into.AddRange(Pixels(ifd));
        foreach (var e in ifd.Entries)
        {
            if (!e.Inline) into.Add((e.DataPos, e.Size));
            if (deep && e.Children != null) foreach (var c in e.Children) Ranges(c, into);
        }
    }

    /// <summary>Writes a table of contents in place.</summary>
    void WriteTable(Ifd ifd, long pos, List<IfdEntry> entries, uint next)
    {
        var data = new byte[2 + 12 * entries.Count + 4];
        Bin.W16(data, 0, (ushort)entries.Count, BE);
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            Bin.W16(data, 2 + i * 12, e.Tag, BE); Bin.W16(data, 4 + i * 12, e.Type, BE);
            Bin.W32(data, 6 + i * 12, e.Count, BE);
            e.V4.CopyTo(data, 10 + i * 12);
        }
        Bin.W32(data, data.Length - 4, next, BE);
        _s.Position = pos;
        _s.Write(data);
    }

    uint NextOffset(Ifd ifd) => (uint)(ifd.Next != null ? ifd.Next.Pos - _base : 0);

    /// <summary>Adds data at the end of the file, padded for tidiness.</summary>
    long Append(ReadOnlySpan<byte> data)
    {
        if (!_canGrow) throw new VeilException("There is no room in this file to write the change.");
        long at = _s.Length;
        // Keeps new data at an even offset from the block's start.
        if (((at - _base) & 1) != 0) { _s.Position = at; _s.WriteByte(0); at++; }
        // Offsets are 32-bit, so the data must end within 4 GiB of the block's start.
        if (at - _base + data.Length > 0xFFFFFFFFL) throw new VeilException("The file is too large to add to.");
        _s.Position = at; _s.Write(data);
        return at;
    }

    /// <summary>Stores new content for an entry, whether it is new or replacing what was there.</summary>
    void SetValue(IfdEntry e, ushort type, byte[] data, List<(long, long)> drop)
    {
        // The type must have a nonzero size in TypeSize. For example, 5 bytes stored as a 2-byte
        // type become 6 bytes with a count of 3.
        int unit = TypeSize[type];
        // A run of bytes that is not a whole number of units is padded out.
        if (data.Length % unit != 0) Array.Resize(ref data, data.Length + unit - data.Length % unit);
        long oldSize = e.Size, oldPos = e.DataPos;
        bool wasInline = e.Inline;
        e.Type = type; e.Count = (uint)(data.Length / unit); e.Size = data.Length;
        // There are three cases. Four bytes or fewer go into the entry itself. A value that fits
        // where the old one lay is overwritten there, with the tail zeroed and the offset
        // unchanged. Anything else is appended and the offset repointed. The caller must still
        // write the table for the new type, count and value field to reach the file.
        if (data.Length <= 4)
        {
            Array.Clear(e.V4); data.CopyTo(e.V4, 0);
            if (!wasInline) drop.Add((oldPos, oldSize));
            e.DataPos = e.Pos + 8;
        }
        else if (!wasInline && data.Length <= oldSize)
        {
            _s.Position = oldPos; _s.Write(data);
            Bin.Zero(_s, oldPos + data.Length, oldSize - data.Length);
        }
        else
        {
            if (!wasInline) drop.Add((oldPos, oldSize));
            e.DataPos = Append(data);
            Bin.W32(e.V4, 0, (uint)(e.DataPos - _base), BE);
        }
        Changed = true;
    }

    /// <summary>Strips what must go from one directory, and everything within, returning whether anything remains.</summary>
    bool StripIfd(Ifd ifd, Plan plan, List<(long, long)> drop)
    {
        var keep = new List<IfdEntry>();
        bool changed = false;
        foreach (var e in ifd.Entries)
        {
            var cat = Tags.Lookup(ifd.Kind, e.Tag, _isFile).Item2;
            // Embedded XMP, IPTC and Photoshop blocks are filtered only in main and sub-picture
            // directories.
            bool strip = ifd.Kind is IfdKind.Main or IfdKind.Sub;
            if (e.Children != null)
            {
                bool any = false;
                foreach (var c in e.Children)
                {
                    // A removed category takes the whole subtree. A child left empty is dropped as
                    // a bare 6-byte table. The pointer entry survives only if some child still has
                    // entries.
                    if (plan.Removes(cat)) Ranges(c, drop);
                    else if (StripIfd(c, plan, drop)) any = true;
                    else drop.Add((c.Pos, 6));
                }
                if (any)
                {
                    keep.Add(e);
                }
                else
                {
                    if (!e.Inline) drop.Add((e.DataPos, e.Size));
                    changed = true;
                }
            }
            else if (strip && e.Tag is Tags.Xmp or Tags.Iptc or Tags.Photoshop && e.Size > 0)
            {
                var data = Data(e);
                byte[] kept;
                try
                {
                    kept = e.Tag == Tags.Xmp ? Xmp.Filter(data, plan)
                         : e.Tag == Tags.Iptc ? Iptc.Filter(data, plan)
                         : Irb.Filter(data, plan);
                }
                catch (VeilException) { kept = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : data; }
                if (kept == null) { drop.Add((e.DataPos, e.Size)); changed = true; continue; }
                // The rewritten block keeps type 4 for IPTC stored that way and keeps types 1 and
                // 7. Any other type becomes 7.
                if (!kept.SequenceEqual(data)) { SetValue(e, e.Tag == Tags.Iptc && e.Type == 4 ? (ushort)4 : e.Type is 1 or 7 ? e.Type : (ushort)7, kept, drop); changed = true; }
                keep.Add(e);
            }
            else if (plan.Removes(cat))
            {
                if (!e.Inline) drop.Add((e.DataPos, e.Size));
                changed = true;
            }
            else keep.Add(e);
        }
        if (changed)
        {
            var oldTable = 2L + 12L * ifd.Entries.Count + 4L;
            // The table can only shrink, so it is rewritten in place and the rest cleared.
            WriteTable(ifd, ifd.Pos, keep, NextOffset(ifd));
            var newTable = 2L + 12L * keep.Count + 4L;
            Bin.Zero(_s, ifd.Pos + newTable, oldTable - newTable);
            ifd.Entries = keep; Changed = true;
        }
        // False lets the parent drop its pointer to this directory.
        return keep.Count > 0;
    }

    /// <summary>Removes what must go from every directory, keeping the chain intact.</summary>
    public void Strip(Plan plan)
    {
        var drop = new List<(long, long)>();
        // This is a snapshot, since removing the preview changes the links while the loop runs.
        foreach (var ifd in Chain().ToList())
        {
            if (ifd.Kind == IfdKind.Thumb)
            {
                if (plan.Removes(Cat.Thumbnail))
                {
                    Ranges(ifd, drop);
                    // The first directory's next offset is cleared, both in memory and on file, so
                    // the chain ends there.
                    First.Next = null;
                    Bin.Zero(_s, First.Pos + 2 + 12 * First.Entries.Count, 4);
                    Changed = true;
                }
                continue;
            }
            StripIfd(ifd, plan, drop);
        }
        Blank(drop);
    }

    /// <summary>Blanks out the recorded regions, where nothing of value shares them.</summary>
    void Blank(List<(long Pos, long Size)> drop)
    {
        if (drop.Count == 0) return;
        // The data now on file is what remains to be protected.
        Load();
        // The header is always kept. The list must be sorted by position for the early break below
        // to hold.
        var keep = new List<(long, long)> { (_base, 8) };
        foreach (var c in Chain()) Ranges(c, keep);
        keep.Sort();
        foreach (var (pos, size) in drop)
        {
            // Each dropped region is clipped to the block, after its 8-byte header, and zeroed
            // only in the gaps between kept regions. For example, dropping 100..200 while 150..160
            // is kept zeroes 100..150 and 160..200.
            long from = Math.Max(pos, _base + 8), to = Math.Min(pos + size, End);
            foreach (var (kp, ks) in keep)
            {
                if (kp + ks <= from) continue;
                if (kp >= to) break;
                if (kp > from) Bin.Zero(_s, from, kp - from);
                from = Math.Max(from, kp + ks);
            }
            if (from < to) Bin.Zero(_s, from, to - from);
        }
        Changed = true;
    }

    /// <summary>Where the pointer to a directory itself lives.</summary>
    long PointerTo(Ifd ifd)
    {
        // Only a single child's pointer sits inline at Pos + 8, so entries listing several
        // children are never matched.
        if (ifd == First) return _base + 4;
        foreach (var i in All())
        {
            if (i.Next == ifd) return i.Pos + 2 + 12 * i.Entries.Count;
            foreach (var e in i.Entries)
                if (e.Children is { Count: 1 } && e.Children[0] == ifd) return e.Pos + 8;
        }
        throw new VeilException("The block's table of contents is damaged.");
    }

    /// <summary>Puts a value in place, adding or replacing it, or removing it when there is nothing to put.</summary>
    void Set(IfdKind kind, ushort tag, ushort type, byte[] data)
    {
        var drop = new List<(long, long)>();
        var ifd = Of(kind);
        if (ifd == null)
        {
            if (data == null || kind is not (IfdKind.Exif or IfdKind.Gps)) return;
            long at = Append(new byte[6]);
            Set(IfdKind.Main, kind == IfdKind.Exif ? Tags.ExifIfd : Tags.GpsIfd, 4, Bin.B32((uint)(at - _base), BE));
            ifd = Of(kind) ?? throw new VeilException("The block could not be extended.");
        }
        var e = ifd.Find(tag);
        if (e != null && data != null)
        {
            SetValue(e, type, data, drop);
            WriteTable(ifd, ifd.Pos, ifd.Entries, NextOffset(ifd));
        }
        else if (e != null || data != null)
        {
            var keep = ifd.Entries.ToList();
            if (e != null) { if (!e.Inline) drop.Add((e.DataPos, e.Size)); keep.Remove(e); }
            else
            {
                var fresh = new IfdEntry { Tag = tag, Size = 0 };
                // The drop list is thrown away because a fresh entry has no old region to release.
                fresh.DataPos = 0; SetValue(fresh, type, data, new());
                // Entries are kept in ascending tag order.
                keep.Add(fresh); keep.Sort((a, b) => a.Tag.CompareTo(b.Tag));
            }
            // Found before anything moves, since it is the pointer to the old location that has to
            // change.
            long pointer = PointerTo(ifd);
            var oldTable = 2L + 12L * ifd.Entries.Count + 4L;
            // With no more entries than before, the table is rewritten in place and the leftover
            // tail zeroed. With one more it no longer fits, so it is appended, whatever pointed at
            // the old one is repointed, and the old table is dropped.
            if (keep.Count <= ifd.Entries.Count)
            {
                WriteTable(ifd, ifd.Pos, keep, NextOffset(ifd));
                Bin.Zero(_s, ifd.Pos + 2 + 12 * keep.Count + 4, oldTable - (2 + 12 * keep.Count + 4));
            }
            else
            {
                long newTable = Append(new byte[2 + 12 * keep.Count + 4]);
                WriteTable(ifd, newTable, keep, NextOffset(ifd));
                _s.Position = pointer; _s.Write(Bin.B32((uint)(newTable - _base), BE));
                drop.Add((ifd.Pos, oldTable));
            }
        }
        Changed = true;
        // Reparsed so every position matches the file. Blank then spares whatever the new
        // structure uses.
        Load();
        Blank(drop);
    }

    /// <summary>
    /// Gives NUL-terminated UTF-8 for ASCII entries.
    /// </summary>
    static byte[] Z(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        var r = new byte[b.Length + 1];
        b.CopyTo(r, 0);
        return r;
    }

    static byte[] Rational3(double v, bool be)
    {
        v = Math.Abs(v);
        // The sign is dropped, and the reference letter carries it instead. For example, 48.8566
        // gives 48/1, 51/1 and 237600/10000, that is 23.76 seconds.
        int d = (int)v, m = (int)((v - d) * 60), ms = (int)Math.Round((v - d - m / 60.0) * 3600 * 10000);
        var r = new byte[24];
        Bin.W32(r, 0, (uint)d, be); Bin.W32(r, 4, 1, be);
        Bin.W32(r, 8, (uint)m, be); Bin.W32(r, 12, 1, be);
        Bin.W32(r, 16, (uint)ms, be); Bin.W32(r, 20, 10000, be);
        return r;
    }

    public void Apply(Edits edits)
    {
        // An empty name removes the artist. The other author entry is always cleared when a name
        // is given.
        if (edits.Author is { } a) { Set(IfdKind.Main, Tags.Artist, Tags.Ascii, a.Length == 0 ? null : Z(a)); Set(IfdKind.Main, Tags.XpAuthor, Tags.Byte, null); }
        if (edits.Copyright is { } c) Set(IfdKind.Main, Tags.Copyright, Tags.Ascii, c.Length == 0 ? null : Z(c));
        if (edits.SetDate is { } d)
        {
            var s = Z(d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
            Set(IfdKind.Exif, Tags.DateOriginal, Tags.Ascii, s);
            Set(IfdKind.Exif, Tags.DateDigitized, Tags.Ascii, s);
            Set(IfdKind.Exif, 0x9011, Tags.Ascii, null);
            Set(IfdKind.Exif, 0x9012, Tags.Ascii, null);
        }
        else if (edits.ShiftDate is { } sh)
        {
            foreach (var (kind, tag) in new[] { (IfdKind.Exif, Tags.DateOriginal), (IfdKind.Exif, Tags.DateDigitized), (IfdKind.Main, Tags.DateTime) })
            {
                var e = Of(kind)?.Find(tag);
                if (e == null) continue;
                // Dates that do not parse in the EXIF format are left untouched. Each Set reloads,
                // so the directory is looked up afresh every time.
                if (DateTime.TryParseExact(Bin.Text(Data(e, 32)).Trim(), DateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
                    Set(kind, tag, Tags.Ascii, Z((t + sh).ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
        if (edits.Gps is { } g)
        {
            // Old position entries are cleared first, so none survive beside the new ones.
            Strip(new Plan { Level = Level.Custom, Remove = [Cat.Gps] });
            Set(IfdKind.Gps, Tags.GpsVersion, Tags.Byte, [2, 3, 0, 0]);
            Set(IfdKind.Gps, 1, Tags.Ascii, Z(g.Lat < 0 ? "S" : "N"));
            Set(IfdKind.Gps, 2, Tags.Rational, Rational3(g.Lat, BE));
            Set(IfdKind.Gps, 3, Tags.Ascii, Z(g.Lon < 0 ? "W" : "E"));
            Set(IfdKind.Gps, 4, Tags.Rational, Rational3(g.Lon, BE));
        }
    }

    /// <summary>A fresh table of contents holding what the block must say and no room of its own.</summary>
    public byte[] Rebuild()
    {
        // Returns null for standalone files and when a maker note is present.
        if (_isFile || HasMakerNote) return null;
        var ms = new MemoryStream();
        ms.Write(BE ? "MM"u8 : "II"u8);
        ms.Write(Bin.B16(42, BE)); ms.Write(Bin.B32(8, BE));
        long prev = -1;   // where the offset field of the directory before this one sits
        try
        {
            foreach (var i in Chain())
            {
                // Empty directories after the first are left out. The first is written even when
                // empty, so the header has something to point at.
                if (i.Entries.Count == 0 && i != First) continue;
                long start = WriteFresh(ms, i, out long field);
                // The previous directory's next offset can only be filled in once this one's start
                // is known.
                if (prev >= 0) Patch(ms, prev, (uint)start);
                prev = field;
            }
        }
        catch (Exception ex) when (ex is VeilException or EndOfStreamException) { return null; }
        return ms.ToArray();
    }

    void Patch(MemoryStream ms, long at, uint value)
    {
        long back = ms.Position; ms.Position = at; ms.Write(Bin.B32(value, BE)); ms.Position = back;
    }

    /// <summary>Writes one directory and what it needs, returning where the directory begins
    /// and where its closing offset is to be entered by the directory before it.</summary>
    long WriteFresh(MemoryStream ms, Ifd ifd, out long nextField)
    {
        if (ms.Position % 2 != 0) ms.WriteByte(0);
        long start = ms.Position;
        var entries = ifd.Entries.OrderBy(e => e.Tag).ToList();
        // An uncompressed preview is reached through offsets that are not moved when the
        // structure is put somewhere new. It is refused rather than written out wrong.
        if (ifd.Kind == IfdKind.Thumb && (ifd.Find(273) != null || ifd.Find(324) != null))
            throw new VeilException("An uncompressed preview is left where it is.");
        // Room for the table is reserved now and filled at the end, once every value's offset is
        // known. Offsets are positions in this stream, whose start is the new block's start.
        ms.Write(new byte[2 + 12 * entries.Count + 4]);
        // These four bytes stay zero unless the caller patches them.
        nextField = start + 2 + 12 * entries.Count;
        var table = new byte[2 + 12 * entries.Count];
        Bin.W16(table, 0, (ushort)entries.Count, BE);
        var pending = new List<(int, IfdEntry)>();
        var preview = ifd.Kind == IfdKind.Thumb ? Thumbnail() : null;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            int at = 2 + i * 12;
            Bin.W16(table, at, e.Tag, BE); Bin.W16(table, at + 2, e.Type, BE); Bin.W32(table, at + 4, e.Count, BE);
            // Where an entry points at a directory of its own, that directory is written
            // afterwards, and its offset recorded once it is known.
            if (e.Children != null) { pending.Add((i, e)); continue; }
            // The length entry is copied as it was, so the picture written here must be exactly
            // what Thumbnail returns.
            if (ifd.Kind == IfdKind.Thumb && e.Tag == Tags.ThumbOffset)
            {
                // The picture itself, copied whole.
                if (preview == null) throw new VeilException("The preview could not be read.");
                if ((ms.Position & 1) != 0) ms.WriteByte(0);
                Bin.W32(table, at + 8, (uint)ms.Position, BE);
                ms.Write(preview);
                continue;
            }
            if (e.Inline) e.V4.CopyTo(table, at + 8);
            else
            {
                // Values begin at even offsets.
                if ((ms.Position & 1) != 0) ms.WriteByte(0);
                Bin.W32(table, at + 8, (uint)ms.Position, BE);
                ms.Write(Data(e));
            }
        }
        // Each child directory goes after all of this directory's values, and its entry is
        // rewritten as a single type 4 offset.
        foreach (var (at, e) in pending)
        {
            if (e.Children.Count != 1) throw new VeilException("Unexpected structure.");
            long child = WriteFresh(ms, e.Children[0], out _);
            Bin.W32(table, 2 + at * 12 + 4, 1, BE);
            Bin.W16(table, 2 + at * 12 + 2, 4, BE);
            Bin.W32(table, 2 + at * 12 + 8, (uint)child, BE);
        }
        long end = ms.Position;
        ms.Position = start; ms.Write(table);
        ms.Position = end;
        return start;
    }

    /// <summary>
    /// Bytes per value, indexed by field type. A 0 marks a type with no known size.
    /// </summary>
    static readonly int[] TypeSize = [0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4];

    /// <summary>Every entry of every directory into the report, with the blocks held inside, the preview and the position.</summary>
    public void Describe(Report r, string source)
    {
        foreach (var i in All())
        {
            // Main has an empty name, so the trailing space is trimmed.
            var where = (source + " " + KindName[(int)i.Kind]).TrimEnd();
            foreach (var e in i.Entries)
            {
                if (i.Kind is IfdKind.Main or IfdKind.Sub && e.Tag is Tags.Xmp or Tags.Iptc or Tags.Photoshop && e.Size > 0)
                {
                    var what = e.Tag == Tags.Xmp ? "XMP" : e.Tag == Tags.Iptc ? "IPTC" : "Photoshop";
                    try
                    {
                        if (e.Tag == Tags.Xmp) Xmp.Read(Data(e), r, what);
                        else if (e.Tag == Tags.Iptc) Iptc.Read(Data(e), r);
                        else Irb.Read(Data(e), r);
                    }
                    catch (VeilException) { r.Add(Cat.Other, what + " block that cannot be read", Fmt.Size(e.Size), what); }
                    continue;
                }
                var (label, cat) = Tags.Lookup(i.Kind, e.Tag, _isFile);
                r.Add(cat, label, Text(i.Kind, e), where, $"0x{e.Tag:X4}");
            }
        }
        // A preview or position already in the report is kept.
        r.Thumbnail ??= Thumbnail();
        if (Position() is { } p && Geo.Valid(p.Lat, p.Lon)) { r.Lat ??= p.Lat; r.Lon ??= p.Lon; }
    }

    /// <summary>
    /// Indexed by IfdKind.
    /// </summary>
    static readonly string[] KindName = ["", "EXIF", "GPS", "Compatibility", "Preview", "Sub-picture"];
}

/// <summary>
/// The order must match KindName in Tiff.
/// </summary>
public enum IfdKind { Main, Exif, Gps, Interop, Thumb, Sub }
