using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// MOV, MP4, 3GP and M4A: box files whose movie block (moov) says what there is to say about
/// them, in its user data (udta), its metadata (meta, with keys and ilst) and its header (mvhd),
/// beside an XMP packet. A copy is cleaned in place, so the sound and the pictures, and every
/// offset that points into them, stay exactly where they were.
/// </summary>
public sealed class Mp4(string format, bool audio) : Handler
{
    public override string Format => format;

    public override FileKind Kind => audio ? FileKind.Audio : FileKind.Video;

    /// <summary>A QuickTime file of the old kind, which opens with one of its blocks instead of ftyp.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> d) =>
        d.Length >= 8 && Bin.Ascii(d.Slice(4, 4)) is "moov" or "mdat" or "wide" or "free" or "skip";

    // One thing the file says, and how it is taken out: a block becomes free space, a date is zeroed.
    private sealed record Piece(Cat Cat, string Name, string Value, string Source, string Key, Action Remove);

    // What a key is about, by the four letters of a user data entry or an iTunes item, or by the
    // name of a QuickTime key with its com.apple.quicktime. left off. Null for one not known.
    private static (string Name, Cat Cat)? Lookup(string key) => key switch
    {
        "©xyz" or "loci" or "location.ISO6709" => ("Location", Cat.Gps),
        _ when key.StartsWith("location.", StringComparison.Ordinal) => ("Place", Cat.Place),
        "©day" or "yrrc" or "creationdate" => ("Date", Cat.DateTaken),
        "purd" => ("Date bought", Cat.DateOther),
        "©mak" or "make" => ("Maker of the camera or phone", Cat.Device),
        "©mod" or "model" => ("Camera or phone", Cat.Device),
        "©swr" or "©too" or "©enc" or "software" => ("Software", Cat.Software),
        "©ART" or "aART" or "©wrt" or "©aut" or "©dir" or "©prd" or "auth" or "perf" or "artist"
            or "author" or "director" or "producer" or "publisher" => ("Artist or author", Cat.Author),
        "cprt" or "©cpy" or "copyright" => ("Copyright", Cat.Copyright),
        "©cmt" or "©inf" or "©des" or "desc" or "ldes" or "dscp" or "comment" or "information"
            or "description" => ("Comment", Cat.Comment),
        "kywd" or "keywords" => ("Keywords", Cat.Keywords),
        "apID" or "ownr" => ("Owner", Cat.Owner),
        "©nam" or "titl" or "title" or "displayname" => ("Title", Cat.Technical),
        "©alb" or "albm" => ("Album", Cat.Technical),
        "©gen" or "gnre" => ("Genre", Cat.Technical),
        "trkn" => ("Track number", Cat.Technical),
        "disk" => ("Disc number", Cat.Technical),
        "covr" => ("Cover picture", Cat.Technical),
        "©lyr" => ("Lyrics", Cat.Technical),
        "----" => ("Custom text", Cat.Other),
        _ => null,
    };

    private static Piece Entry(string key, string value, string source, Action remove)
    {
        // The prefix is 20 characters, so "com.apple.quicktime.make" is looked up as "make".
        var known = Lookup(key.StartsWith("com.apple.quicktime.", StringComparison.Ordinal) ? key[20..] : key);

        // A key not in Lookup is still reported and can still be removed, as Other, under its own
        // name.
        return new Piece(known?.Cat ?? Cat.Other, known?.Name ?? $"Entry \"{key}\"", value, source, key, remove);
    }

    private static bool IsXmp(Stream s, Box b) =>
        b.Type == "uuid" && b.DataLength >= 16 && Bin.Read(s, b.DataStart, 16).AsSpan().SequenceEqual(Boxes.XmpUuid);

    // Every piece of the movie and every XMP block, with what comes before the packet in it.
    private static void Walk(Stream s, List<Piece> pieces, List<(Box Box, byte[] Head)> xmp)
    {
        foreach (var top in Boxes.Children(s, 0, s.Length, true))
        {
            // The 16 identifying bytes come before the packet in a uuid block. Keeping them as the
            // head lets Clean rebuild the block around a filtered packet.
            if (IsXmp(s, top)) xmp.Add((top, Boxes.XmpUuid));
            if (top.Type != "moov") continue;

            foreach (var b in Boxes.Children(s, top.DataStart, top.End))
                switch (b.Type)
                {
                    case "mvhd": Dates(s, b, pieces); break;
                    case "meta": Meta(s, b, pieces, "moov/meta"); break;
                    case "udta": UserData(s, b, pieces, xmp); break;
                    case "uuid" when IsXmp(s, b): xmp.Add((b, Boxes.XmpUuid)); break;
                }
        }
    }

    // The movie's own dates: seconds since 1904, four bytes wide or, in version 1, eight. Nought is none.
    private static void Dates(Stream s, Box b, List<Piece> pieces)
    {
        var d = Boxes.Data(s, b);
        // The block opens with a version byte and three bytes of flags. In version 1 the two dates
        // take 8 bytes each, at data offsets 4 and 12; otherwise they take 4 bytes each, at 4 and
        // 8.
        var w = d[0] == 1 ? 8 : 4;

        for (var i = 0; i < 2; i++)
        {
            var v = w == 8 ? Bin.U64(d, 4 + i * w, true) : Bin.U32(d, 4 + i * w);
            // This is a file offset, not an offset into d, so the remover zeros the date in place
            // and nothing moves.
            var at = b.DataStart + 4 + i * w;

            if (v == 0) continue;

            // Subtracting 2082844800 shifts seconds counted from 1904 to the Unix epoch, so a
            // stored 2082844800 becomes 0.
            pieces.Add(new Piece(i == 0 ? Cat.DateTaken : Cat.DateOther, i == 0 ? "Date created" : "Date modified",
                Fmt.Date(Fmt.Local((long)v - 2082844800)), "moov/mvhd", i == 0 ? "creation_time" : "modification_time",
                () => Bin.Zero(s, at, w)));
        }
    }

    // The user data: one block for each entry, in QuickTime's text (a length and a language, then
    // the words) or 3GPP's (cprt and its kind: version, flags and language first).
    private static void UserData(Stream s, Box u, List<Piece> pieces, List<(Box, byte[])> xmp)
    {
        foreach (var b in Boxes.Children(s, u.DataStart, u.End))
        {
            if (b.Type == "meta") Meta(s, b, pieces, "moov/udta/meta");
            else if (b.Type == "XMP_") xmp.Add((b, []));
            else if (b.Type is not ("free" or "skip"))
            {
                var d = Boxes.Data(s, b);
                // Only known entries skip a header: 4 bytes for a © entry (length and language), 6
                // for the others (version, flags and language). Math.Min keeps the slice in range
                // when the data is shorter. Unknown entries are shown as raw bytes.
                var value = Lookup(b.Type) == null ? Bin.Blob(d) : Bin.Text(d.AsSpan(Math.Min(d.Length, b.Type[0] == '©' ? 4 : 6)));

                // Freeing keeps the block's size and place, so every offset into the media still
                // holds.
                pieces.Add(Entry(b.Type, value, "moov/udta", () => Boxes.Free(s, b)));
            }
        }
    }

    // The metadata block: a handler, then items named by four letters (iTunes) or by their number,
    // counted from one, in the keys block (QuickTime). In MP4 it opens with a version and flags;
    // in QuickTime it does not, and the handler comes first.
    private static void Meta(Stream s, Box m, List<Piece> pieces, string source)
    {
        var head = Bin.Read(s, m.DataStart, (int)Math.Min(8, m.DataLength));
        // If "hdlr" sits at bytes 4 to 8, the handler begins the data (the QuickTime layout).
        // Otherwise 4 bytes of version and flags are skipped first.
        var inner = Boxes.Children(s, m.DataStart + (Bin.StartsWith(head, 4, "hdlr") ? 0 : 4), m.End);
        var keys = new List<string>();

        if (inner.Find(b => b.Type == "keys") is { } k)
        {
            var d = Boxes.Data(s, k);

            // Entries start after 8 bytes of version, flags and count. Each is a size, a namespace
            // and the name, so the name is size minus 8 bytes long. The loop stops at a size under
            // 8 or one running past the end, so a broken keys block can neither loop forever nor
            // read out of range.
            for (var at = 8; at + 8 <= d.Length && Bin.U32(d, at) >= 8 && at + Bin.U32(d, at) <= d.Length; at += (int)Bin.U32(d, at))
                keys.Add(Bin.Text(d.AsSpan(at + 8, (int)Bin.U32(d, at) - 8)));
        }

        foreach (var ilst in inner.Where(b => b.Type == "ilst"))
            foreach (var item in Boxes.Children(s, ilst.DataStart, ilst.End))
            {
                if (item.Type is "free" or "skip") continue;

                // The four letters read as a number give the 1-based index into keys. An iTunes
                // name such as "©nam" gives a number outside 1..keys.Count and keeps its four
                // letters.
                var n = (int)Bin.U32(Bin.Ascii(item.Type), 0);
                var data = Boxes.Children(s, item.DataStart, item.End).Find(b => b.Type == "data");

                // An item with no data block is still listed, with an empty value, so it can still
                // be removed.
                pieces.Add(Entry(n >= 1 && n <= keys.Count ? keys[n - 1] : item.Type,
                    data == null ? "" : Value(Boxes.Data(s, data)), source, () => Boxes.Free(s, item)));
            }
    }

    // An item's value: a type, a locale, then the value itself.
    private static string Value(byte[] d) => d.Length < 8 ? "" : Bin.U32(d, 0) switch
    {
        1 => Encoding.UTF8.GetString(d, 8, d.Length - 8),
        2 => Encoding.BigEndianUnicode.GetString(d, 8, d.Length - 8),
        13 or 14 or 27 => "Picture, " + Fmt.Size(d.Length - 8),
        _ => Bin.Blob(d.AsSpan(8)),
    };

    public override void Read(string path, Report r)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        var pieces = new List<Piece>();
        var xmp = new List<(Box Box, byte[] Head)>();

        Walk(fs, pieces, xmp);

        foreach (var p in pieces)
        {
            r.Add(p.Cat, p.Name, p.Value, p.Source, p.Key);

            // A place as ISO 6709 writes it: "+48.8584+002.2945+035.000/".
            var m = Regex.Match(p.Value, @"^([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)");

            if (p.Cat == Cat.Gps && m.Success && Geo.Valid(Geo.Num(m.Groups[1].Value), Geo.Num(m.Groups[2].Value)))
            {
                // ??= lets only the first location that parses set the position; later ones are
                // listed but do not move it.
                r.Lat ??= Geo.Num(m.Groups[1].Value);
                r.Lon ??= Geo.Num(m.Groups[2].Value);
            }
        }

        foreach (var (b, head) in xmp)
        {
            // Skips the uuid head, if there is one, so only the packet is parsed.
            var packet = Boxes.Data(fs, b)[head.Length..];

            try { Xmp.Read(packet, r, "XMP"); }
            catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(packet.Length), "XMP"); }
        }
    }

    public override void Clean(string source, string target, Plan plan)
    {
        File.Copy(source, target, true);
        // Clears attributes copied from the source, such as read-only, so the copy can be opened
        // for writing.
        File.SetAttributes(target, FileAttributes.Normal);

        using var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        var pieces = new List<Piece>();
        var xmp = new List<(Box Box, byte[] Head)>();

        // Walks the copy, not the source, so every offset and remover points into the target.
        Walk(fs, pieces, xmp);

        foreach (var p in pieces.Where(p => plan.Removes(p.Cat))) p.Remove();

        foreach (var (b, head) in xmp)
        {
            var packet = Boxes.Data(fs, b)[head.Length..];
            byte[]? now;

            try { now = Xmp.Filter(packet, plan); }
            // A packet too broken to read goes when its level is removed, and is otherwise kept as it is.
            catch (VeilException) { now = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : packet; }

            if (now == null) Boxes.Free(fs, b);
            else if (now != packet) Boxes.Refill(fs, b.Start, b.Size, Boxes.Make(b.Type, [.. head, .. now]));
        }
    }
}
