using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Veil.Core;

namespace Veil.Formats;

/// <summary>PNG: a short signature, then chunks of four bytes of length, four bytes of kind, the data, and a
/// checksum over the kind and the data. Metadata may sit in a compressed or plain text chunk, or in the
/// chunk for Exif.</summary>
public sealed class Png : ByteHandler
{
    /// <summary>
    /// The XMP package is found by an exact, case-sensitive match on this keyword.
    /// </summary>
    private const string XmpKeyword = "XML:com.adobe.xmp";

    /// <summary>The eight byte signature every PNG starts with. Nothing may come before it.</summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public override string Format => "PNG";
    public override FileKind Kind => FileKind.Photo;
    public override bool CanEdit => true;

    /// <summary>Whether the bytes begin with the PNG signature.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> d) =>
        d.Length >= 8 && d[..8].SequenceEqual(Signature);

    /// <param name="Type">The kind of chunk, four letters.</param>
    /// <param name="Start">Where the chunk starts, its length included.</param>
    /// <param name="DataStart">Where its own data begins.</param>
    /// <param name="DataLength">How long that data is.</param>
    private sealed record Chunk(string Type, int Start, int DataStart, int DataLength)
    {
        /// <summary>
        /// Length, kind and checksum are four bytes each: a 13-byte IHDR takes 25 bytes in the
        /// file.
        /// </summary>
        public int Length => DataLength + 12;
    }

    /// <summary>Reads every chunk; <paramref name="end"/> is where the file now stops, after the final chunk.</summary>
    /// <exception cref="VeilException">The file is not a PNG, or is cut short or does not end properly.</exception>
    private static List<Chunk> Parse(byte[] d, out int end)
    {
        if (!LooksLike(d)) throw new VeilException("This is not a PNG picture, whatever its name says.");
        var list = new List<Chunk>();
        // Chunks begin after the eight signature bytes.
        int p = 8;
        // If no IEND is found, end stays at the file's length, and the check after the loop
        // rejects the file.
        end = d.Length;
        while (p < d.Length)
        {
            // Even an empty chunk needs 12 bytes: length, kind and checksum.
            if (p + 12 > d.Length) throw new VeilException("The file is cut short or damaged: a chunk runs past its end.");
            // The length is held as a long, so p + 12 + n cannot overflow int before it is
            // compared.
            long n = Bin.U32(d, p);
            if (n > int.MaxValue || p + 12 + n > d.Length)
                throw new VeilException("The file is cut short or damaged: a chunk runs past its end.");
            string type = Bin.Ascii(d.AsSpan(p + 4, 4));
            list.Add(new Chunk(type, p, p + 8, (int)n));
            p += 12 + (int)n;
            // Whatever follows IEND is not parsed and is treated as a trailer.
            if (type == "IEND") { end = p; break; }
        }
        // The first chunk must be IHDR and the last IEND.
        if (list.Count == 0 || list[0].Type != "IHDR" || list[^1].Type != "IEND")
            throw new VeilException("The file is cut short or damaged: it does not end the way a PNG picture must.");
        return list;
    }

    /// <summary>A chunk as it stands, with the count of its data, the four letters, it and its checksum.</summary>
    /// <param name="type">The four letters.</param>
    /// <param name="data">The data the chunk carries.</param>
    /// <returns>The chunk, ready to add to the file.</returns>
    private static byte[] Make(string type, ReadOnlySpan<byte> data)
    {
        var c = new byte[data.Length + 12];
        Bin.W32(c, 0, (uint)data.Length);
        Bin.Ascii(type).CopyTo(c, 4);
        data.CopyTo(c.AsSpan(8));
        // The checksum covers the kind and the data but not the length, so it starts at offset 4.
        Bin.W32(c, 8 + data.Length, Bin.Crc32(c.AsSpan(4, 4 + data.Length)));
        return c;
    }

    /// <summary>Opens a compressed (deflate) PNG chunk's contents. Returns nothing if it cannot be read.</summary>
    private static byte[] Inflate(ReadOnlySpan<byte> z)
    {
        try
        {
            // ZLibStream expects the two-byte zlib header and trailing checksum that PNG's
            // compressed chunks carry.
            using var z8 = new ZLibStream(new MemoryStream(z.ToArray()), CompressionMode.Decompress);
            var o = new MemoryStream();
            z8.CopyTo(o);
            return o.ToArray();
        }
        catch (InvalidDataException) { return []; }
    }

    /// <summary>Takes a text chunk apart into its name, its words and, if the words were compressed, those words
    /// before compressing. An international (iTXt) chunk's are in UTF-8; the others are Latin-1 read as characters.</summary>
    /// <returns>The name, the words, and the words in their own bytes (compressed or not).</returns>
    private static (string Keyword, string Text, byte[] Bytes) TextOf(byte[] d, Chunk c)
    {
        var data = d.AsSpan(c.DataStart, c.DataLength);
        // The keyword ends at the first NUL. A chunk without one gives an empty keyword, text and
        // bytes.
        int z = data.IndexOf((byte)0);
        if (z < 0) return ("", "", []);
        string key = Encoding.Latin1.GetString(data[..z]);
        ReadOnlySpan<byte> rest = data[(z + 1)..];
        byte[] bytes;
        // In tEXt everything after the NUL is the text. In zTXt the first byte after it is the
        // compression method and is skipped.
        if (c.Type == "tEXt") { bytes = rest.ToArray(); }
        else if (c.Type == "zTXt") { bytes = rest.Length > 1 ? Inflate(rest[1..]) : []; }
        else
        {
            // iTXt holds a compression flag, a method byte, then a NUL-ended language tag and a
            // NUL-ended translated keyword before the text.
            if (rest.Length < 2) return (key, "", []);
            // Only a flag of exactly 1 means compressed.
            bool packed = rest[0] == 1;
            rest = rest[2..];
            int l = rest.IndexOf((byte)0);
            if (l < 0) return (key, "", []);
            rest = rest[(l + 1)..];
            int t = rest.IndexOf((byte)0);
            if (t < 0) return (key, "", []);
            rest = rest[(t + 1)..];
            bytes = packed ? Inflate(rest) : rest.ToArray();
        }
        // iTXt text is UTF-8; tEXt and zTXt are Latin-1.
        string s = c.Type == "iTXt" ? Encoding.UTF8.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        return (key, s, bytes);
    }

    /// <summary>Names a text chunk's words by what they hold.</summary>
    private static Cat Keyword(string keyword) => keyword.ToLowerInvariant() switch
    {
        "author" or "artist" or "creator" => Cat.Author,
        "license" or "licence" or "copyright" => Cat.Copyright,
        "software" or "creation tool" => Cat.Software,
        "creation time" or "date:create" or "date:timestamp" => Cat.DateTaken,
        "date:modify" => Cat.DateOther,
        "comment" or "warning" or "disclaimer" => Cat.Comment,
        "description" or "title" => Cat.Caption,
        "source" => Cat.Device,
        "keywords" => Cat.Keywords,
        "location" or "gps" => Cat.Place,
        _ => Cat.Other
    };

    /// <summary>Whether a raw profile in a text chunk holds a location, and <b>yes</b> when that cannot be told.</summary>
    private static bool ProfileHasGps(string text)
    {
        try
        {
            // The profile text is a name line and a length line, then hex digits over any number
            // of lines, which are joined.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Too short to hold any hex counts as holding a location, so doubt leads to removal.
            if (lines.Length < 3) return true;
            byte[] b = Convert.FromHexString(string.Concat(lines.Skip(2)));
            // The hex may begin with the six-byte Exif header before the TIFF data.
            int off = Bin.StartsWith(b, 0, "Exif\0\0") ? 6 : 0;
            var top = Tiff.Parse(new MemoryStream(b, off, b.Length - off, false), 0, b.Length - off, false, false, IfdKind.Main);
            // A location is present exactly when a GPS directory is found.
            return top.Of(IfdKind.Gps) != null;
        }
        catch (Exception e) when (e is FormatException or VeilException or EndOfStreamException) { return true; }
    }

    /// <summary>What one chunk could hold.</summary>
    private static Cat Classify(byte[] d, Chunk c) => c.Type switch
    {
        "IHDR" or "PLTE" or "IDAT" or "sBIT" or "hIST" or "sPLT" or "fdAT" or "IEND"
             or "bKGD" or "tRNS" or "acTL" or "fcTL" => Cat.Structural,
        "gAMA" or "cHRM" or "sRGB" or "iCCP" or "cICP" or "mDCV" or "cLLI" or "mDCv" or "cLLi" => Cat.Colour,
        "sTER" or "sCAL" or "pCAL" or "pHYs" or "oFFs" => Cat.Technical,
        "tIME" => Cat.DateOther,
        "caBX" => Cat.History,
        "tEXt" or "zTXt" or "iTXt" =>
            TextOf(d, c) is var t && t.Keyword.StartsWith("Raw profile type", StringComparison.OrdinalIgnoreCase)
                ? ProfileHasGps(t.Text) ? Cat.Gps : Cat.Other
                : Keyword(t.Keyword),
        _ => char.IsAsciiLetterUpper(c.Type[0]) ? Cat.Structural : Cat.Other
    };

    /// <summary>The bytes of an Exif chunk's contents, dropping the six before the TIFF in some.</summary>
    private static byte[] ExifOf(byte[] d, Chunk c)
    {
        var b = d.AsSpan(c.DataStart, c.DataLength);
        // A chunk without the header is taken whole.
        return (Bin.StartsWith(b, 0, "Exif\0\0") ? b[6..] : b).ToArray();
    }

    public override void Read(byte[] d, Report r)
    {
        var all = Parse(d, out int end);
        foreach (var c in all)
        {
            var data = d.AsSpan(c.DataStart, c.DataLength);
            if (c.Type == "eXIf")
            {
                // The Exif chunk: the same block a JPEG carries, reported in the same words.
                Exif.Read(ExifOf(d, c), r, "EXIF");
                continue;
            }
            // The picture data and the chunks that frame it are not reported.
            if (c.Type is "IDAT" or "IHDR" or "IEND" or "PLTE" or "tRNS" or "fdAT" or "fcTL") continue;
            string named = c.Type switch
            {
                "gAMA" => "Gamma", "cHRM" => "Primary colours", "sRGB" => "sRGB marker", "cICP" => "Colour coding",
                "pHYs" => "Print resolution", "caBX" => "Content credentials", "acTL" => "Animation",
                "bKGD" => "Background colour", _ => "Chunk " + c.Type
            };
            if (c.Type == "iCCP")
            {
                // An iCCP chunk starts with the profile's name, ended by NUL. An empty name (z ==
                // 0) falls back to the label.
                int z = data.IndexOf((byte)0);
                named = "Colour profile";
                r.Add(Cat.Colour, named, z > 0 ? Encoding.Latin1.GetString(data[..z]) : named, "PNG", "iCCP");
                continue;
            }
            // Only the seven-byte form is decoded: a two-byte year, high byte first (0x01 0x00 is
            // 256), then month, day, hour, minute and second. Other lengths are reported as
            // generic chunks.
            if (c.Type == "tIME" && c.DataLength == 7)
            {
                r.Add(Cat.DateOther, "Date modified",
                    $"{data[0] << 8 | data[1]:0000}-{data[2]:00}-{data[3]:00} {data[4]:00}:{data[5]:00}:{data[6]:00} UTC",
                    "PNG", "tIME");
                continue;
            }
            if (c.Type is "tEXt" or "zTXt" or "iTXt")
            {
                var (keyword, text, bytes) = TextOf(d, c);
                if (keyword == XmpKeyword)
                {
                    // The XMP package: the same tree of descriptions as in a JPEG or a document, read that way.
                    try { Xmp.Read(bytes, r, "XMP"); }
                    catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(bytes.Length), "XMP", ""); }
                    continue;
                }
                Cat cat = Classify(d, c);
                // "Raw profile type" is 16 characters, and the StartsWith check guarantees the
                // keyword is at least that long. "Raw profile type exif" gives "exif".
                if (keyword.StartsWith("Raw profile type", StringComparison.OrdinalIgnoreCase))
                    r.Add(cat, "Metadata block added by a converter", keyword[16..].Trim() + ", " + Fmt.Size(c.DataLength)
                        + (cat == Cat.Gps ? ": it holds a location" : ""), "PNG text", keyword);
                else r.Add(cat, keyword.Length == 0 ? "Text" : keyword, text, "PNG text", c.Type + " " + keyword);
                continue;
            }
            Cat w = Classify(d, c);
            // Unknown chunks show their contents; known ones only their size.
            r.Add(w, named, w == Cat.Other ? Bin.Blob(data) : Fmt.Size(c.DataLength), "PNG", c.Type);
        }
        // A trailer made only of zero bytes is padding and is not reported.
        if (end < d.Length && d.AsSpan(end).IndexOfAnyExcept((byte)0) is >= 0)
            r.Add(Cat.Trailer, "Extra data after the picture", Bin.Blob(d.AsSpan(end)), "PNG", "trailer");
    }

    public override byte[] Clean(byte[] d, Plan plan)
    {
        var chunks = Parse(d, out int end);
        using var o = new MemoryStream(d.Length);
        // Parse has already checked the signature, so it is written back unchanged.
        o.Write(Signature);
        bool changed = false;
        bool hasExif = chunks.Any(c => c.Type == "eXIf");
        bool gone = false;
        // An edit with no existing Exif chunk needs a new one written.
        bool edit = plan.Edits is { Any: true };
        foreach (var c in chunks)
        {
            // A new Exif chunk written by the edit sits before the first picture chunk.
            if (edit && !hasExif && !gone && c.Type is "IDAT" or "IEND")
            {
                // Set before writing, so at most one new Exif chunk goes in, before the first
                // IDAT, or before IEND if there is none.
                gone = true;
                byte[]? exif = Exif.Clean(null, plan);
                if (exif != null) { o.Write(Make("eXIf", exif)); changed = true; }
            }
            // The older case: an Exif chunk already present, with what it holds filtered.
            if (c.Type == "eXIf")
            {
                byte[] inner = ExifOf(d, c);
                byte[]? z = Exif.Clean(inner, plan);
                // Clean returning the very same array means nothing changed, so the original
                // chunk, checksum included, is copied as is. Null means the chunk is dropped.
                if (z == inner) { o.Write(d.AsSpan(c.Start, c.Length)); continue; }
                changed = true;
                if (z != null) o.Write(Make("eXIf", z));
                continue;
            }
            // A text chunk that holds the XMP package gets edited like one; any other text chunk's class decides whether it goes.
            if (c.Type is "tEXt" or "zTXt" or "iTXt")
            {
                var (keyword, _, bytes) = TextOf(d, c);
                if (keyword == XmpKeyword)
                {
                    byte[]? kept;
                    // As with Exif: the same array back means unchanged, and null means drop.
                    try { kept = Xmp.Filter(bytes, plan, 0); }
                    catch (VeilException) { kept = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : bytes; }
                    if (kept == bytes) { o.Write(d.AsSpan(c.Start, c.Length)); continue; }
                    changed = true;
                    if (kept != null)
                    {
                        // Written as international text, since the package may hold letters Latin-1 does not.
                        o.Write(Make("iTXt", [.. Encoding.Latin1.GetBytes(XmpKeyword), 0, 0, 0, 0, 0, .. kept]));
                    }
                    continue;
                }
            }
            // Every other chunk, text chunks included, is kept or dropped by its class.
            if (plan.RemovesCopy(Classify(d, c))) { changed = true; continue; }
            o.Write(d.AsSpan(c.Start, c.Length));
        }
        if (end < d.Length)
        {
            // A trailer of zero bytes only is kept even when trailers are removed.
            if (plan.Removes(Cat.Trailer) && d.AsSpan(end).IndexOfAnyExcept((byte)0) is >= 0) changed = true;
            else o.Write(d.AsSpan(end));
        }
        // When nothing changed, the input array itself is returned, not a copy.
        return changed ? o.ToArray() : d;
    }
}
