using System.IO;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// HEIC and AVIF photos: box files whose meta block lists the items of the picture, the EXIF
/// and XMP among them, with where in the file each one's bytes lie, and the properties, the
/// colour profile among them. A copy is cleaned in place: an item is written back over its own
/// bytes, padded, or blanked, so no offset in the file moves.
/// </summary>
public sealed class Heif(string format) : Handler
{
    public override string Format => format;

    public override FileKind Kind => FileKind.Photo;

    private static readonly string[] Brands = ["heic", "heix", "hevc", "heim", "heis", "mif1", "msf1", "avif", "avis"];

    /// <summary>An ftyp block naming a brand of HEIF or AVIF, as its own or among those it is compatible with.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> d)
    {
        // The ftyp box must be the first box: its size at 0, its type at 4.
        if (d.Length < 12 || !Bin.StartsWith(d, 4, "ftyp")) return false;

        // The box size is clamped to the file, so a size claiming more never reads past the end.
        var end = (int)Math.Min(Bin.U32(d, 0), (uint)d.Length);

        // The brand, the minor version, then the compatible brands.
        for (var at = 8; at + 4 <= end; at += at == 8 ? 8 : 4)
            if (Brands.Contains(Bin.Ascii(d.Slice(at, 4)))) return true;

        return false;
    }

    // An EXIF or XMP item, and the stretches of the file that hold it, in order.
    private sealed record Item(bool Exif, List<(long At, long Length)> Extents);

    // The EXIF and XMP items, from the item list (iinf) and their places (iloc), and the colour
    // blocks among the properties (iprp, ipco).
    private static (List<Item> Items, List<Box> Colour) Parse(Stream s)
    {
        var meta = Boxes.Children(s, 0, s.Length, true).Find(b => b.Type == "meta")
            ?? throw new VeilException("The picture has no table of contents Veil can read.");
        // meta is a full box: its four bytes of version and flags come before its children.
        var inner = Boxes.Children(s, meta.DataStart + 4, meta.End);
        var idat = inner.Find(b => b.Type == "idat");
        var kinds = new Dictionary<long, bool>();

        if (inner.Find(b => b.Type == "iinf") is { } iinf)
            foreach (var infe in Boxes.Children(s, iinf.DataStart + (Bin.Read(s, iinf.DataStart, 1)[0] == 0 ? 6 : 8), iinf.End))
            {
                var d = Boxes.Data(s, infe);

                // Only versions 2 and 3 name the item's type: after its id, two or four bytes, and its protection.
                if (infe.Type != "infe" || d[0] < 2) continue;

                var at = d[0] == 2 ? 8 : 10;
                var type = Bin.Ascii(d.AsSpan(at, 4));
                // The item name is zero-terminated after the type; the content type follows it, so
                // an empty name puts it at at + 5.
                var nameEnd = d.AsSpan(at + 4).IndexOf((byte)0);
                var mime = nameEnd < 0 ? "" : Bin.Text(d.AsSpan(at + 5 + nameEnd));

                if (type == "Exif" || (type == "mime" && mime == "application/rdf+xml"))
                    kinds[d[0] == 2 ? Bin.U16(d, 4, true) : Bin.U32(d, 4)] = type == "Exif";
            }

        var items = new List<Item>();

        if (inner.Find(b => b.Type == "iloc") is { } iloc)
        {
            var d = Boxes.Data(s, iloc);
            var v = d[0];
            var at = 6;
            // Four nibbles give the byte sizes of offset, length, base offset and, from version 1,
            // extent index.
            int os = d[4] >> 4, ls = d[4] & 15, bs = d[5] >> 4, xs = v > 0 ? d[5] & 15 : 0;

            // A number of so many bytes, big endian.
            long N(int size)
            {
                long n = 0;
                for (var i = 0; i < size; i++) n = n << 8 | d[at++];
                return n;
            }

            // The item count, and each id, take two bytes before version 2 and four from it.
            for (var count = N(v < 2 ? 2 : 4); count > 0; count--)
            {
                var id = N(v < 2 ? 2 : 4);
                // The construction method is the low four bits, and exists only from version 1.
                var method = v > 0 ? N(2) & 15 : 0;

                // The data reference, which is always this file; then the base, counted from the
                // start of idat in method 1 and from the start of the file in method 0.
                N(2);
                // Method 1 needs an idat box; without one the table is refused.
                var from = N(bs) + (method == 1 ? (idat ?? throw Boxes.Short()).DataStart : 0);

                var extents = new List<(long, long)>();

                for (var e = N(2); e > 0; e--)
                {
                    // The extent index is read only to step past it.
                    N(xs);
                    extents.Add((from + N(os), N(ls)));
                }

                // Every item is read so at stays in step, but only EXIF and XMP items are kept.
                if (kinds.TryGetValue(id, out var exif)) items.Add(new Item(exif, extents));
            }
        }

        var colour = inner.Where(b => b.Type == "iprp")
            .SelectMany(p => Boxes.Children(s, p.DataStart, p.End)).Where(b => b.Type == "ipco")
            .SelectMany(c => Boxes.Children(s, c.DataStart, c.End)).Where(b => b.Type == "colr").ToList();

        return (items, colour);
    }

    /// <summary>
    /// The extents joined in order give the item's bytes.
    /// </summary>
    private static byte[] Get(Stream s, Item i) => [.. i.Extents.SelectMany(e => Bin.Read(s, e.At, (int)e.Length))];

    // Writes an item back over its own bytes, padded with zeros to the length it had.
    private static void Put(Stream s, Item i, ReadOnlySpan<byte> content)
    {
        // The content is laid over all extents in order and the rest left zero: extents of 100 and
        // 50 with 120 bytes of content fill the first and put 20 bytes and 30 zeros in the second.
        var all = new byte[i.Extents.Sum(e => e.Length)];

        // An item may not grow, since every offset in the file has to stay where it is.
        if (content.Length > all.Length) throw new VeilException("A block inside the file could not be rewritten in the room it has.");

        content.CopyTo(all);

        var done = 0;

        foreach (var (at, n) in i.Extents)
        {
            s.Position = at;
            s.Write(all, done, (int)n);
            done += (int)n;
        }
    }

    // The EXIF item: the TIFF block comes after the offset its first four bytes give.
    private static int TiffAt(byte[] d) => 4 + (int)Bin.U32(d, 0);

    public override void Read(string path, Report r)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        var (items, colour) = Parse(fs);

        foreach (var i in items)
        {
            var d = Get(fs, i);

            // A blanked item says nothing.
            if (d.AsSpan().IndexOfAnyExcept((byte)0) < 0) continue;

            if (i.Exif) Exif.Read(d[TiffAt(d)..], r);
            else
                try { Xmp.Read(d, r, "XMP"); }
                catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(d.Length), "XMP"); }
        }

        foreach (var c in colour)
        {
            var d = Boxes.Data(fs, c);
            var kind = Bin.Ascii(d.AsSpan(0, 4));

            // prof and rICC carry an ICC profile after the four-byte type; any other kind is
            // reported by that type alone.
            r.Add(Cat.Colour, "Colour profile", kind is "prof" or "rICC" ? Icc.Name(d.AsSpan(4)) : kind, "HEIF", "colr");
        }
    }

    public override void Clean(string source, string target, Plan plan)
    {
        File.Copy(source, target, true);
        // The copy may keep a read-only attribute from the source, which would stop it being
        // opened for writing.
        File.SetAttributes(target, FileAttributes.Normal);

        using var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        var (items, colour) = Parse(fs);

        foreach (var i in items)
        {
            var d = Get(fs, i);

            if (i.Exif)
            {
                var tiff = d[TiffAt(d)..];
                var now = Exif.Clean(tiff, plan);

                // A reference comparison: an unchanged block is not written. Null writes nothing,
                // which Put pads to all zeros; otherwise the offset header stays in front.
                if (now != tiff) Put(fs, i, now == null ? [] : [.. d.AsSpan(0, TiffAt(d)), .. now]);

                continue;
            }

            byte[]? x;

            try { x = Xmp.Filter(d, plan, d.Length); }
            // A packet too broken to read goes when its level is removed, and is otherwise kept as it is.
            catch (VeilException) { x = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : d; }

            // A null result becomes an empty span, so the item is blanked with zeros.
            if (x != d) Put(fs, i, x);
        }

        if (plan.Removes(Cat.Colour)) colour.ForEach(c => Boxes.Free(fs, c));
    }
}
