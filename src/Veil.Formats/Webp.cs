using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// WebP - the format the Android camera and a great deal of the web produce, and one
/// that is nothing but chunks.
/// </summary>
/// <remarks>
/// The thing that makes it easy to get wrong is the header: a WebP made out of other
/// chunks (which both the camera kind and the animated kind are) carries an extra
/// chunk saying which of the others are there, and it has to agree. Write the EXIF
/// chunk in and forget the flag, and every decoder in the world rejects the file. So
/// the flags are derived from what is present instead of being bookkept separately.
/// </remarks>
public sealed class Webp : ByteHandler
    {
    public override string Format => "WebP";
    public override FileKind Kind => FileKind.Photo;
    public override bool CanEdit => true;

    /// <summary>
    /// Twelve bytes cover "RIFF", the 32-bit size at offset 4 and "WEBP" at offset 8.
    /// </summary>
    public static bool LooksLike(ReadOnlySpan<byte> d) => d.Length >= 12 && Bin.StartsWith(d, 0, "RIFF") && Bin.StartsWith(d, 8, "WEBP");

    private sealed record Chunk(string Type, int Start, int DataStart, int DataLength)
        {
        /// <summary>
        /// The 8-byte header, the data, and one pad byte when the data length is odd. For example,
        /// 5 data bytes take 8 + 5 + 1 = 14.
        /// </summary>
        public int Length => 8 + DataLength + (DataLength & 1);
        }

    private static List<Chunk> Parse(byte[] d, out int end)
        {
        if (!LooksLike(d)) throw new VeilException("This is not a WebP picture, whatever its name says.");
        // The RIFF size counts from offset 8, so the file's own end is size + 8. Anything past it
        // is a trailer and is not parsed.
        long stated = Bin.U32(d, 4, false) + 8;
        if (stated > d.Length) throw new VeilException("The file is cut short: it is smaller than it says it is.");
        end = (int)stated;
        List<Chunk> chunks = [];
        // Fewer than 8 bytes left before the end cannot hold a chunk header, so they are skipped.
        for (int p = 12; p + 8 <= end;)
            {
            long n = Bin.U32(d, p + 4, false);
            // Only the data is checked against the end, and the pad byte may fall past it. That is
            // why the copies in Clean are clamped with Math.Min.
            if (p + 8 + n > end) throw new VeilException("The file is damaged: a chunk runs past its end.");
            chunks.Add(new Chunk(Bin.Ascii(d.AsSpan(p, 4)), p, p + 8, (int)n));
            // Step over the pad byte too, so the next header starts on an even offset.
            p += 8 + (int)n + ((int)n & 1);
            }
        // A picture with nothing in it is not a picture, and minting a file around one
        // would be minting a file around nothing.
        if (!chunks.Any(c => c.Type is "VP8 " or "VP8L" or "ANMF")) throw new VeilException("The file holds no picture.");
        return chunks;
        }

    private static byte[] Make(string type, ReadOnlySpan<byte> data)
        {
        // The size field stores the unpadded length. The pad byte stays zero.
        byte[] c = new byte[8 + data.Length + (data.Length & 1)];
        Bin.Ascii(type).CopyTo(c, 0);
        Bin.W32(c, 4, (uint)data.Length, false);
        data.CopyTo(c.AsSpan(8));
        return c;
        }

    /// <summary>Which level a chunk belongs to - not magic: a chunk says what it is.</summary>
    private static Cat Classify(string type) => type switch
        {
        // The header that describes the assembled file is derived on write and the
        // picture chunks are the picture; removing a picture chunk leaves nothing.
        "VP8 " or "VP8L" or "VP8X" or "ALPH" or "ANIM" or "ANMF" => Cat.Structural,
        "ICCP" => Cat.Colour,
        _ => Cat.Other
        };

    private static byte[] ExifOf(byte[] d, Chunk c)
        {
        Span<byte> b = d.AsSpan(c.DataStart, c.DataLength);
        // The camera writes the bare block; other writers the one prefixed "Exif\0\0".
        return (Bin.StartsWith(b, 0, "Exif\0\0") ? b[6..] : b).ToArray();
        }

    public override void Read(byte[] d, Report r)
        {
        int end; var chunks = Parse(d, out end);
        foreach (var c in chunks)
            {
            Span<byte> body = d.AsSpan(c.DataStart, c.DataLength);
            switch (c.Type)
                {
                case "EXIF":
                    Exif.Read(ExifOf(d, c), r);
                    break;
                case "XMP ":
                    try { Xmp.Read(body.ToArray(), r, "XMP"); }
                    catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(c.DataLength), "XMP"); }
                    break;
                case "ICCP":
                    r.Add(Cat.Colour, "Colour profile", Icc.Name(body), "WebP", "ICCP");
                    break;
                // Picture and colour chunks are reported elsewhere or not at all. Only chunks of
                // no known level are listed here.
                case var t:
                    if (Classify(t) == Cat.Other) r.Add(Cat.Other, "Chunk \"" + t.Trim() + "\"", Bin.Blob(body), "WebP", t);
                    break;
                }
            }
        // An all-zero tail is not reported. A trailer counts only when it holds a non-zero byte.
        if (end < d.Length && d.AsSpan(end).IndexOfAnyExcept((byte)0) >= 0)
            r.Add(Cat.Trailer, "Extra data after the picture", Bin.Blob(d.AsSpan(end)), "WebP", "trailer");
        }

    private static (int W, int H, bool Alpha)? Size(byte[] d, List<Chunk> chunks)
        {
        var first = chunks.FirstOrDefault(c => c.Type is "VP8 " or "VP8L");
        if (first == null) return null;
        Span<byte> b = d.AsSpan(first.DataStart, first.DataLength);
        // The lossless coding is a packed 32-bit word; the lossy one a fixed preamble.
        if (first.Type == "VP8 " && b.Length >= 10 && b[3] == 0x9D && b[4] == 1 && b[5] == 42)
            return (((b[6] | (b[7] << 8)) & 0x3FFF, (b[8] | (b[9] << 8)) & 0x3FFF, false));
        // Lossless: signature 0x2F, then width-1 and height-1 in 14 bits each and alpha at bit 28.
        // Low 14 bits of 99 give width 100.
        if (first.Type == "VP8L" && b.Length >= 5 && b[0] == 0x2F)
            {
            uint bits = Bin.U32(b, 1, false);
            return (((int)(bits & 0x3FFF) + 1, (int)((bits >> 14) & 0x3FFF) + 1, ((bits >> 28) & 1) != 0));
            }
        return null;
        }

    public override byte[] Clean(byte[] d, Plan plan)
        {
        int end; var chunks = Parse(d, out end);
        List<(string Type, byte[] Data)> kept = [];
        bool changed = false;
        foreach (var c in chunks)
            {
            if (c.Type == "EXIF")
                {
                // A returned reference equal to the input means unchanged. Null means the block
                // goes.
                byte[] e = ExifOf(d, c), e2 = Exif.Clean(e, plan);
                // Unchanged chunks are copied byte for byte, prefix and all. A rewritten one is
                // written bare.
                if (e2 == e) { kept.Add((c.Type, d.AsSpan(c.Start, Math.Min(c.Length, end - c.Start)).ToArray())); continue; }
                changed = true;
                if (e2 != null) kept.Add(("EXIF", Make("EXIF", e2)));
                continue;
            }
            if (c.Type == "XMP ")
                {
                byte[] x = d.AsSpan(c.DataStart, c.DataLength).ToArray(), x2;
                try { x2 = Xmp.Filter(x, plan); }
                // An XMP packet too broken to read is dropped when its level is removed,
                // and otherwise kept with its bytes intact.
                catch (VeilException) { x2 = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : x; }
                if (x2 == x) { kept.Add((c.Type, d.AsSpan(c.Start, Math.Min(c.Length, end - c.Start)).ToArray())); continue; }
                changed = true;
                if (x2 != null) kept.Add(("XMP ", Make("XMP ", x2)));
                continue;
            }
            if (plan.Removes(Classify(c.Type))) { changed = true; continue; }
            kept.Add((c.Type, d.AsSpan(c.Start, Math.Min(c.Length, end - c.Start)).ToArray()));
            }
        // An edited picture needs an EXIF chunk to carry its orientation, and one
        // may have to be minted for it - a WebP may end up with nothing else.
        if (plan.Edits is { Any: true } && !kept.Any(p => p.Type == "EXIF") && Exif.Clean(null, plan) is { } minted)
            {
            // A file without VP8X has nowhere to flag EXIF, so an extended header is built from
            // the bitstream's size.
            if (!kept.Any(p => p.Type == "VP8X"))
                {
                var (W, H, Alpha) = Size(d, chunks) ?? throw new VeilException("The picture's size could not be read, so nothing can be written into this file.");
                // Payload: a flags byte (0x10 = alpha), 3 reserved bytes, then width-1 and
                // height-1 as 24-bit little-endian.
                byte[] hdr = new byte[10];
                hdr[0] = (byte)(Alpha ? 0x10 : 0);
                int w1 = W - 1, h1 = H - 1;
                hdr[4] = (byte)w1; hdr[5] = (byte)(w1 >> 8); hdr[6] = (byte)(w1 >> 16);
                hdr[7] = (byte)h1; hdr[8] = (byte)(h1 >> 8); hdr[9] = (byte)(h1 >> 16);
                // The extended header has to be the first chunk.
                kept.Insert(0, ("VP8X", Make("VP8X", hdr)));
                }
            // EXIF goes before any XMP, otherwise last.
            int at = kept.FindIndex(p => p.Type == "XMP ");
            kept.Insert(at < 0 ? kept.Count : at, ("EXIF", Make("EXIF", minted)));
            changed = true;
            }
        bool outBytes = end < d.Length && plan.Removes(Cat.Trailer) && d.AsSpan(end).IndexOfAnyExcept((byte)0) >= 0;
        // The input array itself comes back when nothing changed.
        if (!changed && !outBytes) return d;

        // Every flag describes what the file holds now, so they are derived from what
        // is going back in.
        int hdrAt = kept.FindIndex(p => p.Type == "VP8X");
        // Data includes the 8-byte header. The flags are at byte 8, and 18 bytes mean the full
        // 10-byte payload.
        if (hdrAt >= 0 && kept[hdrAt].Data.Length >= 18)
            {
            // 44 = 32 + 8 + 4 clears the ICC, EXIF and XMP bits. Alpha and animation bits are kept
            // as they were.
            byte flags = (byte)(kept[hdrAt].Data[8] & ~44);
            if (kept.Any(p => p.Type == "ICCP")) flags |= 1 << 5;
            if (kept.Any(p => p.Type == "EXIF")) flags |= 1 << 3;
            if (kept.Any(p => p.Type == "XMP ")) flags |= 1 << 2;
            kept[hdrAt].Data[8] = flags;
            }
        MemoryStream ms = new(d.Length);
        ms.Write("RIFF"u8);
        // The size is not known until every chunk is written, so it is patched afterwards.
        ms.Write(new byte[4]);
        ms.Write("WEBP"u8);
        foreach (var c in kept) ms.Write(c.Data);
        // The declared size covers only the chunks, never a kept trailer.
        long final = ms.Length;
        // A trailer that is kept goes back after the RIFF body, outside the declared size.
        if (!outBytes && end < d.Length) ms.Write(d, end, d.Length - end);
        byte[] o = ms.ToArray();
        Bin.W32(o, 4, (uint)(final - 8), false);
        return o;
        }
    }
