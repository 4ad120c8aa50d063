using System.Buffers.Binary;
using System.IO;
using System.Text;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// One block of an ISO box file (ISOBMFF): MOV, HEIF, AVIF, M4A and the
/// rest. A block starts with a length and a four letter name; inside, a
/// movie is another run of blocks, which is what the walker below builds.
/// </summary>
public sealed record Box(string Type, long Start, long Size, int Header)
{
    /// <summary>Where its contents begin, after the length and the name.</summary>
    public long DataStart => Start + Header;

    /// <summary>The size of the contents alone.</summary>
    public long DataLength => Size - Header;

    public long End => Start + Size;
}

/// <summary>Walking, copying and rewriting the block tree of a box file.</summary>
public static class Boxes
{
    /// <summary>
    /// Every block between two places in the stream, in order. A box
    /// running past its parent, shorter than its own header, or of a size
    /// that cannot be one (a 64-bit length with its top bit set would turn
    /// the position negative when added) is a lie about the shape of the
    /// file, and is refused here rather than followed anywhere.
    /// </summary>
    public static List<Box> Children(Stream s, long from, long to, bool top = false)
    {
        var boxes = new List<Box>();
        var head = new byte[16];
        var at = from;

        // Fewer than 8 trailing bytes cannot hold a header and are left unread.
        while (at + 8 <= to)
        {
            Bin.ReadExactly(s, at, head.AsSpan(0, 8));

            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var header = 8;

            // A size of 1 means the real length is the 64-bit value after the name, which makes
            // the header 16 bytes.
            if (size == 1)
            {
                if (at + 16 > to) throw Short();

                Bin.ReadExactly(s, at + 8, head.AsSpan(8, 8));

                var wide = BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8, 8));

                // Larger than any file could be, so no honest one says
                // that; because the check below compares in longs, a value
                // at 2^63 or more would go negative.
                if (wide > long.MaxValue) throw Short();

                size = (long)wide;
                header = 16;
            }
            else if (size == 0)
            {
                // A box running on to the end of its file is only followed
                // at the top; anywhere else the walk stops there.
                if (!top) break;

                size = to - at;
            }

            // A size below its own header would leave the walk stuck or moving backwards, so only
            // sizes of at least 8 (or 16) move on. Sizes past the parent are refused too.
            if (size < header || size > to - at) throw Short();

            boxes.Add(new Box(Bin.Ascii(head.AsSpan(4, 4)), at, size, header));

            at += size;
        }

        return boxes;
    }

    public static VeilException Short() => new VeilException("The file is cut short or damaged: a block inside it runs past its end.");

    /// <summary>One block's contents, taken whole, which only the small ones are.</summary>
    public static byte[] Data(Stream s, Box b, int max = 64 * 1024 * 1024)
    {
        // This check comes before the cast to int. The default max of 64 MiB fits in an int.
        if (b.DataLength > max) throw new VeilException("A block inside the file is larger than Veil handles.");

        return Bin.Read(s, b.DataStart, (int)b.DataLength);
    }

    /// <summary>The id of the uuid block that holds an XMP packet.</summary>
    public static readonly byte[] XmpUuid = Convert.FromHexString("BE7ACFCB97A942E89C71999491E3AFAC");

    /// <summary>Overwrites a block's type with "free" and zeroes its contents; every tool reads past one.</summary>
    public static void Free(Stream s, Box b)
    {
        s.Position = b.Start + 4;
        s.Write("free"u8);

        // Only the name changes, so the block keeps its length and spans the same bytes. With a
        // 16-byte header the wide length stays intact, and zeroing starts after it.
        Bin.Zero(s, b.Start + b.Header, b.DataLength);
    }

    /// <summary>
    /// Builds a block. Length, name, contents: the length is big endian,
    /// as in every box file.
    /// </summary>
    public static byte[] Make(string type, ReadOnlySpan<byte> data)
    {
        var r = new byte[8 + data.Length];

        // The length counts the 8-byte header, so 10 bytes of contents give 18.
        BinaryPrimitives.WriteUInt32BigEndian(r, (uint)r.Length);

        Encoding.Latin1.GetBytes(type).CopyTo(r, 4);

        data.CopyTo(r.AsSpan(8));

        return r;
    }

    /// <summary>
    /// Puts new contents into the place a block already holds, and pads the
    /// rest with a "free" block so the other blocks of the file do not move.
    /// The one thing this can never do is make the space bigger, so shorter
    /// must be enough here; and there must be room to say "free" in, because
    /// a block of fewer than eight bytes cannot be one every reader follows.
    /// </summary>
    public static void Refill(Stream s, long at, long room, ReadOnlySpan<byte> content)
    {
        var spare = room - content.Length;

        // Leftover space of 1 to 7 bytes cannot hold a "free" header. With a room of 100, content
        // of 95 fails, while content of 92 leaves exactly an empty 8-byte "free" block.
        if (spare < 0 || (spare > 0 && spare < 8)) throw new VeilException("A block inside the file could not be rewritten in the room it has.");

        s.Position = at;
        s.Write(content);

        if (spare == 0) return;

        // The padding's length has to fit the 32-bit length of a plain block.
        if (spare > uint.MaxValue) throw new VeilException("A block inside the file is larger than Veil handles.");

        s.Write(Bin.B32((uint)spare, true));
        s.Write("free"u8);
        // Zeroing starts after the 8 bytes of length and name just written.
        Bin.Zero(s, at + content.Length + 8, spare - 8);
    }
}
