using Veil.Core;

namespace Veil.Formats;

/// <summary>The press agencies' IIM records: names, places and captions, inside Photoshop blocks and TIFF files.</summary>
public static class Iptc
{
    /// <summary>One dataset: its record and number, where it starts and how long it is whole, and its data.</summary>
    private sealed record Set(int Record, int Id, int Start, int Length, int DataStart, int DataLength);

    private static List<Set> Parse(byte[] d)
    {
        var o = new List<Set>();
        int pos = 0;
        // Each dataset begins with 0x1C; any other byte ends the list and must then be padding.
        while (pos + 5 <= d.Length && d[pos] == 0x1C)
        {
            int q = pos + 5;
            // A two-byte big-endian length. With the high bit set, the low 15 bits instead give
            // how many bytes the real length takes.
            long size = (d[pos + 3] << 8) | d[pos + 4];
            // A long dataset gives the number of bytes its length takes instead.
            if (size >= 0x8000)
            {
                int n = (int)size & 0x7FFF;
                // More than four length bytes are refused, so the length always fits a long
                // without overflow.
                if (n > 4 || q + n > d.Length) throw new VeilException("The IPTC block is damaged.");
                size = 0;
                for (int i = 0; i < n; i++) size = (size << 8) | d[q++];
            }
            // Compared as a long before any cast to int, so a length of up to four bytes cannot
            // wrap.
            if (q + size > d.Length) throw new VeilException("The IPTC block is damaged.");
            // The whole length counts the five header bytes, any extended length bytes and the
            // data: a 10-byte value with a plain length takes 15.
            o.Add(new Set(d[pos + 1], d[pos + 2], pos, q + (int)size - pos, q, (int)size));
            pos = q + (int)size;
        }
        // Trailing zero padding is fine; anything else is damage.
        if (d.AsSpan(pos).IndexOfAnyExcept((byte)0) >= 0) throw new VeilException("The IPTC block is damaged.");
        return o;
    }

    /// <summary>What a dataset is about.</summary>
    private static (string, Cat) Lookup(int record, int id) => (record, id) switch
    {
        (1, 0) or (1, 90) or (2, 0) => ("IPTC version and character set", Cat.Structural),
        (2, 5) => ("Title", Cat.Caption),
        (2, 10) => ("Urgency", Cat.Keywords),
        (2, 15) or (2, 20) => ("Category", Cat.Keywords),
        (2, 25) => ("Keywords", Cat.Keywords),
        (2, 26) or (2, 27) or (2, 92) => ("Location", Cat.Place),
        (2, 30) or (2, 35) or (2, 37) or (2, 38) => ("Release or expiry date", Cat.DateOther),
        (2, 40) => ("Instructions", Cat.Caption),
        (2, 103) => ("Transmission reference", Cat.Caption),
        (2, 55) or (2, 60) => ("Date created", Cat.DateTaken),
        (2, 62) or (2, 63) => ("Date digitised", Cat.DateOther),
        (2, 65) or (2, 70) => ("Originating program", Cat.Software),
        (2, 80) => ("By-line", Cat.Author),
        (2, 85) => ("By-line title", Cat.Author),
        (2, 90) => ("City", Cat.Place),
        (2, 95) => ("Province or state", Cat.Place),
        (2, 100) or (2, 101) => ("Country", Cat.Place),
        (2, 105) => ("Headline", Cat.Caption),
        (2, 110) => ("Credit", Cat.Author),
        (2, 115) => ("Source", Cat.Author),
        (2, 122) => ("Caption writer", Cat.Author),
        (2, 116) => ("Copyright notice", Cat.Copyright),
        (2, 118) => ("Contact", Cat.Owner),
        (2, 120) => ("Caption", Cat.Caption),
        _ => ($"IPTC dataset {record}:{id}", Cat.Other),
    };

    public static void Read(byte[] d, Report r)
    {
        foreach (Set s in Parse(d))
        {
            var (name, cat) = Lookup(s.Record, s.Id);
            var data = d.AsSpan(s.DataStart, s.DataLength);
            // Structural datasets may be binary, so only their size and any readable start are
            // shown.
            r.Add(cat, name, cat == Cat.Structural ? Bin.Blob(data) : Bin.Text(data), "IPTC", $"{s.Record}:{s.Id}");
        }
    }

    /// <summary>The block without the datasets the plan changes: the same array when there are none, null when only structure is left.</summary>
    public static byte[]? Filter(byte[] d, Plan plan)
    {
        List<Set> sets = Parse(d);
        // No dataset dropped returns the same array.
        var kept = sets.Where(s => !plan.RemovesCopy(Lookup(s.Record, s.Id).Item2)).ToList();
        if (kept.Count == sets.Count) return d;
        // Nothing kept, or only structure kept, leaves no block.
        if (kept.All(s => Lookup(s.Record, s.Id).Item2 == Cat.Structural)) return null;
        var o = new MemoryStream();
        // Kept datasets are copied whole, headers included, in their original order; trailing
        // padding is not.
        foreach (Set s in kept) o.Write(d, s.Start, s.Length);
        return o.ToArray();
    }
}
