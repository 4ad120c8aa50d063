using Veil.Core;

namespace Veil.Formats;

/// <summary>Adobe's container inside JPEG: IPTC, thumbnail, resolution.</summary>
public static class Irb
{
    public const string JpegHeader = "Photoshop 3.0\0";

    /// <summary>One "8BIM" entry, where its data starts, and how long it is.</summary>
    private sealed record Block(
        int Id, int Start, int Length, int DataStart, int DataLength);

    private static List<Block> Parse(byte[] d)
    {
        var o = new List<Block>();
        int pos = 0;
        // Twelve bytes is the smallest entry: a 4-byte signature, a 2-byte ID, a 2-byte empty name
        // and a 4-byte size.
        while (pos + 12 <= d.Length)
        {
            bool known = Bin.StartsWith(d, pos, "8BIM") || Bin.StartsWith(d, pos, "8B64") ||
                         Bin.StartsWith(d, pos, "MeSa") || Bin.StartsWith(d, pos, "AgHg");
            if (!known)
            {
                // Trailing zero padding is fine; anything else is damage we will not
                // touch, and we must not pass off a damaged file as cleaned.
                if (d.AsSpan(pos).IndexOfAnyExcept((byte)0) >= 0)
                    throw new VeilException("The Photoshop block is damaged.");
                break;
            }
            // The ID is big-endian.
            int id = (d[pos + 4] << 8) | d[pos + 5];

            int q = pos + 6;                          // pascal name, padded to even
            // The count includes the length byte itself, and the total is rounded up to even. An
            // empty name takes 2 bytes; a 3-character name takes 4.
            int nameLen = 1 + d[q];
            q += (nameLen + 1) & ~1;

            // A long name can run past the end, so check before reading the size.
            if (q + 4 > d.Length) throw new VeilException("The Photoshop block is damaged.");
            // The size is held as a long so that a value near 4 GB cannot wrap in the bounds check
            // below.
            long size = Bin.U32(d, q);
            int dataStart = q + 4;
            if (dataStart + size > d.Length)
                throw new VeilException("The Photoshop block is damaged.");

            // The data is padded to an even length. Data of size 5 starting 20 bytes into the
            // entry gives a length of 26.
            int length = (dataStart + (int)size + ((int)size & 1)) - pos;
            // A final entry that lacks its pad byte is still accepted.
            if (pos + length > d.Length) length = d.Length - pos;  // tolerate odd padding
            o.Add(new Block(id, pos, length, dataStart, (int)size));
            pos += length;
        }
        return o;
    }

    /// <summary>What an IRB resource ID contains.</summary>
    private static (string, Cat) Lookup(int id) => id switch
    {
        1028 => ("IPTC", Cat.Structural),                          // 0x0404
        1033 or 1036 => ("Photoshop preview picture", Cat.Thumbnail),  // 0x0409, 0x040c
        1039 or 1040 or 1041 => ("Photoshop colour profile", Cat.Colour),
        1005 => ("Print resolution", Cat.Technical),               // 0x03ed
        1030 => ("JPEG quality setting", Cat.Technical),           // 0x0406
        1034 => ("Copyright flag", Cat.Copyright),                 // 0x040a
        1035 => ("Web address", Cat.Copyright),                    // 0x040b
        1061 => ("Caption checksum", Cat.Other),                   // 0x0425
        1058 => ("Second copy of the EXIF data", Cat.Other),       // 0x0422
        1060 => ("Second copy of the XMP data", Cat.Other),        // 0x0424
        1032 or 1044 or 1050 or 1054 => ("Photoshop document setting", Cat.History),
        _ => ($"Photoshop block 0x{id:X4}", Cat.Other)
    };

    /// <summary>The preview is a whole JPEG, 28 fixed bytes in.</summary>
    private static byte[]? Preview(byte[] d, Block b)
    {
        // This guarantees at least 4 bytes after the 28-byte header, so both marker bytes can be
        // read.
        if (b.DataLength < 32) return null;
        ReadOnlySpan<byte> s = d.AsSpan(b.DataStart + 28, b.DataLength - 28);
        return s[0] == 0xFF && s[1] == 0xD8 ? s.ToArray() : null;
    }

    public static void Read(byte[] d, Report r)
    {
        foreach (Block b in Parse(d))
        {
            if (b.Id == 1028)
            {
                Iptc.Read(d.AsSpan(b.DataStart, b.DataLength).ToArray(), r);
                continue;
            }

            var (name, cat) = Lookup(b.Id);
            // Only the first preview found is kept.
            if (cat == Cat.Thumbnail && Preview(d, b) is { } pic) r.Thumbnail ??= pic;
            r.Add(cat, name, Bin.Blob(d.AsSpan(b.DataStart, b.DataLength)), "Photoshop",
                $"0x{b.Id:X4}");
        }
    }

    public static byte[] Filter(byte[] d, Plan plan)
    {
        List<Block> blocks = Parse(d);
        var o = new MemoryStream();
        bool any = false;
        foreach (Block b in blocks)
        {
            // IPTC inside is asked about one field at a time, not ripped out whole.
            if (b.Id == 1028)
            {
                byte[] data = d.AsSpan(b.DataStart, b.DataLength).ToArray();
                byte[] cleaned = Iptc.Filter(data, plan);
                // Getting the same array back means no field changed, so the entry is copied byte
                // for byte.
                if (ReferenceEquals(cleaned, data)) { o.Write(d, b.Start, b.Length); continue; }
                any = true;
                // A null result drops the IPTC entry entirely.
                if (cleaned is not null)
                {
                    // This copies the signature, ID and name; the size is rewritten for the new
                    // data.
                    o.Write(d, b.Start, b.DataStart - 4 - b.Start); // name part, unchanged
                    o.Write(Bin.B32((uint)cleaned.Length));
                    o.Write(cleaned);
                    // Padding keeps the next entry at an even offset.
                    if ((cleaned.Length & 1) != 0) o.WriteByte(0);
                }
                continue;
            }

            if (plan.Removes(Lookup(b.Id).Item2)) { any = true; continue; }
            o.Write(d, b.Start, b.Length);
        }
        // Unchanged input comes back as the same array, matching the convention used with
        // Iptc.Filter.
        if (!any) return d;
        // Returns null when every entry was removed.
        return o.Length == 0 ? null! : o.ToArray();
    }
}
