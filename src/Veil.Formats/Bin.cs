/*
 * Static helpers that the format handlers share for byte-level work. They read and write 16, 32
 * and 64-bit integers at an offset in either byte order, match and search byte runs, and decode
 * text fields. They also do size-limited whole-file reads, positioned stream reads, zero-filling
 * of a stream region, CRC-32, and a short description of an unknown block for the report. The
 * integer helpers slice the span at the offset, and BinaryPrimitives throws when too few bytes
 * remain. The stream helpers set Position themselves, so a caller's earlier position is not kept.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Veil.Core;

namespace Veil.Formats;

/// <summary>Reading and writing bytes in the orders and widths formats mean.</summary>
public static class Bin
{
    public static ushort U16(ReadOnlySpan<byte> b, int at, bool be) =>
        be ? BinaryPrimitives.ReadUInt16BigEndian(b[at..]) : BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);

    /// <summary>
    /// Only the 32-bit reader and writer default to big endian; the 16 and 64-bit ones need the
    /// byte order stated.
    /// </summary>
    public static uint U32(ReadOnlySpan<byte> b, int at, bool be = true) =>
        be ? BinaryPrimitives.ReadUInt32BigEndian(b[at..]) : BinaryPrimitives.ReadUInt32LittleEndian(b[at..]);

    public static ulong U64(ReadOnlySpan<byte> b, int at, bool be) =>
        be ? BinaryPrimitives.ReadUInt64BigEndian(b[at..]) : BinaryPrimitives.ReadUInt64LittleEndian(b[at..]);

    public static void W16(Span<byte> b, int at, ushort v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt16BigEndian(b[at..], v);
        else BinaryPrimitives.WriteUInt16LittleEndian(b[at..], v);
    }

    public static void W32(Span<byte> b, int at, uint v, bool be = true)
    {
        if (be) BinaryPrimitives.WriteUInt32BigEndian(b[at..], v);
        else BinaryPrimitives.WriteUInt32LittleEndian(b[at..], v);
    }

    public static void W64(Span<byte> b, int at, ulong v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt64BigEndian(b[at..], v);
        else BinaryPrimitives.WriteUInt64LittleEndian(b[at..], v);
    }

    public static byte[] B16(ushort v, bool be) { var b = new byte[2]; W16(b, 0, v, be); return b; }
    public static byte[] B32(uint v, bool be = true) { var b = new byte[4]; W32(b, 0, v, be); return b; }

    public static bool StartsWith(ReadOnlySpan<byte> data, int at, string ascii)
    {
        // A negative start or text running past the data gives false instead of an exception; each
        // char is compared with one byte.
        if (at < 0 || at + ascii.Length > data.Length) return false;

        for (var i = 0; i < ascii.Length; i++)
            if (data[at + i] != (byte)ascii[i]) return false;

        return true;
    }

    public static string Ascii(ReadOnlySpan<byte> b) => Encoding.Latin1.GetString(b);

    public static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);

    public static int IndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> what, int from = 0)
    {
        // A start at or past the end gives -1 instead of an empty slice search.
        if (from >= data.Length) return -1;

        var hit = data[from..].IndexOf(what);

        // The hit is relative to the slice, so the start is added back: a match at 3 in data[10..]
        // gives 13.
        return hit < 0 ? -1 : hit + from;
    }

    /// <summary>A text field inside a fixed-size box: up to the first empty byte.</summary>
    public static string Text(ReadOnlySpan<byte> b)
    {
        var end = b.IndexOf((byte)0);

        if (end >= 0) b = b[..end];

        try
        {
            // With throwOnInvalid set, malformed UTF-8 raises, and the catch falls back to Latin1,
            // which maps every byte to a char.
            return new UTF8Encoding(false, true).GetString(b);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(b);
        }
    }

    /// <summary>A whole file, refused outright if it is larger than the limit.</summary>
    public static byte[] ReadAll(string path, long limit = 1L << 30)
    {
        var info = new FileInfo(path);

        // The size is checked before anything is read, so an oversized file fails without being
        // loaded; the default limit is 1 GiB.
        if (info.Length > limit)
            throw new VeilException("The file is larger than Veil handles for this format (" + Fmt.Size(info.Length) + ").");

        return File.ReadAllBytes(path);
    }

    /// <summary>Reads exactly the number of bytes asked for, or throws.</summary>
    public static void ReadExactly(Stream s, long at, Span<byte> into)
    {
        s.Position = at;
        s.ReadExactly(into);
    }

    public static byte[] Read(Stream s, long at, int count)
    {
        // Checking against the stream length first turns a short region into EndOfStreamException
        // before the buffer is allocated.
        if (at < 0 || count < 0 || at + count > s.Length) throw new EndOfStreamException();

        var b = new byte[count];

        ReadExactly(s, at, b);

        return b;
    }

    public static void Zero(Stream s, long at, long count)
    {
        if (count <= 0) return;

        s.Position = at;

        // A block of zeroes the size of the thing, written in small pieces.
        var z = new byte[(int)Math.Min(count, 64 * 1024)];

        while (count > 0)
        {
            var n = (int)Math.Min(count, z.Length);

            s.Write(z, 0, n);

            count -= n;
        }
    }

    private static readonly uint[] CrcTable = MakeCrc();

    private static uint[] MakeCrc()
    {
        var t = new uint[256];

        for (var n = 0u; n < 256; n++)
        {
            var c = n;

            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;

            t[n] = c;
        }

        return t;
    }

    /// <summary>CRC-32, the checksum PNG and ZIP use.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data, uint seed = 0)
    {
        // Inverting the seed on entry and the result on exit lets a previous result be passed back
        // as the seed to continue over more data.
        var c = ~seed;

        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);

        return ~c;
    }

    /// <summary>What an otherwise unknown block holds, for the report.</summary>
    public static string Blob(ReadOnlySpan<byte> b)
    {
        var text = 0;

        while (text < b.Length && text < 40 && b[text] >= 32 && b[text] < 127) text++;

        var size = Fmt.Size(b.Length);

        return text < 4 ? size : size + $", begins \"{Ascii(b[..text])}\"";
    }
}
