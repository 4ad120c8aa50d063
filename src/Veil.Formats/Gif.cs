using Veil.Core;

namespace Veil.Formats;

/// <summary>GIF (87a or 89a): header, logical screen, then a run of blocks. Comments, colour profiles,
/// XMP and other application blocks can go. The image data and the animation blocks are kept:
/// deleting those would change what is on screen.</summary>
public sealed class Gif : ByteHandler
{
    public override string Format => "GIF";
    public override FileKind Kind => FileKind.Photo;
    public static bool LooksLike(ReadOnlySpan<byte> d) => d.Length >= 6 && (Bin.StartsWith(d, 0, "GIF87a") || Bin.StartsWith(d, 0, "GIF89a"));

    /// <summary>One block of the stream: structural (an image or an animation block), a comment, the XMP
    /// packet, a colour profile, or any other application block.</summary>
    private enum What { Structural, Comment, Xmp, Colour, Other }
    private sealed record Block(What What, int Start, int Length, string Name);

    private static VeilException Short() => new("The file is cut short or damaged: its blocks do not follow one another.");

    /// <summary>Walk a sub-block stack — the little chunks a block body is made of — to the terminator,
    /// and return what follows.</summary>
    private static int SubBlocks(byte[] d, int i) { byte n; do { if (i >= d.Length) throw Short(); n = d[i]; i += 1 + n; } while (n != 0); return i; }

    private static List<Block> Parse(byte[] d, out int head, out int end)
    {
        if (!LooksLike(d)) throw new VeilException("This is not a GIF picture, whatever its name says.");
        if (d.Length < 13) throw Short();
        // Thirteen bytes are the signature and logical screen. If bit 0x80 of byte 10 is set, a
        // global colour table of 3 × 2^(n+1) bytes follows, n being the low three bits: n = 7
        // gives 768, so head = 781.
        head = 13 + ((d[10] & 0x80) != 0 ? 3 << ((d[10] & 7) + 1) : 0);
        var blocks = new List<Block>();
        int p = head;
        while (true)
        {
            if (p >= d.Length) throw Short();
            byte t = d[p];
            // The trailer: the one bare byte 3B. Everything after it, if anything, is looked at separately.
            if (t == 0x3B) { end = p + 1; return blocks; }
            if (t == 0x2C) // an image: this is what is on screen
            {
                if (p + 10 > d.Length) throw Short();
                // Ten bytes of image descriptor, then the local colour table when byte 9 flags
                // one, then one byte before the sub-blocks. With no local table the sub-blocks
                // start at p + 11.
                int local = p + 10 + ((d[p + 9] & 0x80) != 0 ? 3 << ((d[p + 9] & 7) + 1) : 0) + 1;
                int next = SubBlocks(d, local);
                blocks.Add(new Block(What.Structural, p, next - p, "frame"));
                p = next;
                continue;
            }
            // A byte that starts no image, extension or trailer ends the walk, and the file is
            // refused as damaged.
            if (t != 0x21) break;
            if (p + 3 > d.Length) throw Short();
            byte label = d[p + 1];
            // Any other label, or an application block whose size byte is not 11, stays structural
            // with an empty name and is always kept.
            What w = What.Structural; string name = ""; int q;
            if (label == 0xFE) { w = What.Comment; q = SubBlocks(d, p + 2); }
            else if (label == 0xFF && d[p + 2] == 11 && p + 14 <= d.Length)
            {
                // The block size 11 sits at p + 2, then 11 bytes of name, so the sub-blocks begin
                // at p + 14.
                name = Bin.Ascii(d.AsSpan(p + 3, 11));
                if (name == "XMP DataXMP")
                {
                    // The packet runs up to "<?xpacket end ... ?>"; 258 more bytes close the block.
                    w = What.Xmp;
                    // The packet is not walked as sub-blocks; its end is found by searching the
                    // text after the 14-byte header.
                    int e = Bin.IndexOf(d, "<?xpacket end"u8, p + 14);
                    int e1 = e < 0 ? -1 : Bin.IndexOf(d, "?>"u8, e);
                    if (e1 < 0 || e1 + 2 + 258 > d.Length) throw Short();
                    q = e1 + 2 + 258;
                }
                else
                {
                    // Animation blocks are structural; an ICC profile is colour; anything else is other.
                    w = name is "NETSCAPE2.0" or "ANIMEXTS1.0" ? What.Structural
                        : name.StartsWith("ICCRGBG1", System.StringComparison.Ordinal) ? What.Colour : What.Other;
                    q = SubBlocks(d, p + 14);
                }
            }
            else q = SubBlocks(d, p + 2);
            blocks.Add(new Block(w, p, q - p, name));
            p = q;
        }
        throw Short();
    }

    /// <summary>The XMP packet of an XMP extension: what lies between the 14-byte block header and the
    /// 258 closing bytes.</summary>
    private static byte[] XmpOf(byte[] d, Block b)
    {
        // 14 header bytes in, 258 closing bytes at the end left out.
        return d.AsSpan(b.Start + 14, b.Length - 14 - 258).ToArray();
    }

    /// <summary>A comment is one run of sub-blocks; their bodies joined are the text.</summary>
    private static string CommentText(byte[] d, Block b)
    {
        var ms = new MemoryStream();
        int i = b.Start + 2;
        // There are no bounds checks here because Parse has already walked these sub-blocks to
        // their terminator inside d.
        while (d[i] != 0) { ms.Write(d, i + 1, d[i]); i += 1 + d[i]; }
        return Bin.Text(ms.ToArray());
    }

    public override void Read(byte[] d, Report r)
    {
        int end;
        foreach (var b in Parse(d, out _, out end))
            switch (b.What)
            {
                case What.Comment:
                    r.Add(Cat.Comment, "Comment", CommentText(d, b), Format, "Comment extension");
                    break;
                case What.Xmp:
                    try { Xmp.Read(XmpOf(d, b), r, "XMP"); }
                    catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(b.Length), "XMP", ""); }
                    break;
                case What.Colour: r.Add(Cat.Colour, "Colour profile", Fmt.Size(b.Length), Format, b.Name); break;
                case What.Other:
                    r.Add(Cat.Other, "Application block \"" + b.Name.Trim() + "\"", Fmt.Size(b.Length), Format, b.Name);
                    break;
            }
        // Bytes after the trailer that are not all zero.
        if (end < d.Length && d.AsSpan(end).IndexOfAnyExcept((byte)0) >= 0)
            r.Add(Cat.Trailer, "Extra data after the picture", Bin.Blob(d.AsSpan(end)), Format, "trailer");
    }

    public override byte[] Clean(byte[] d, Plan plan)
    {
        var kept = Parse(d, out int head, out int end);
        // The header and every block that stays are copied through unchanged.
        var o = new MemoryStream(d.Length);
        o.Write(d, 0, head);
        bool changed = false;
        foreach (var b in kept)
        {
            if (b.What == What.Xmp)
            {
                byte[] xmp = XmpOf(d, b), kt;
                try { kt = Xmp.Filter(xmp, plan, 0); }
                catch (VeilException)
                {
                    // A body too malformed to read: keep it only if nothing asked for it to go.
                    kt = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null! : xmp;
                }
                // Compared by reference: only the very array xmp, which the catch also yields,
                // keeps the block as it stands.
                if (kt == xmp) { o.Write(d, b.Start, b.Length); continue; }
                changed = true;
                if (kt is null) continue;
                // The original 14-byte header and 258 closing bytes are kept around the filtered
                // packet.
                o.Write(d, b.Start, 14);
                o.Write(kt);
                o.Write(d, b.Start + b.Length - 258, 258);
                continue;
            }
            bool drop = b.What switch { What.Comment => plan.Removes(Cat.Comment), What.Colour => plan.Removes(Cat.Colour), What.Other => plan.Removes(Cat.Other), _ => false };
            if (drop) { changed = true; continue; }
            o.Write(d, b.Start, b.Length);
        }
        // end already lies past the original trailer byte, so the trailer is written anew before
        // whatever followed it.
        o.WriteByte(0x3B);
        if (end < d.Length)
        {
            // A tail of zeros is kept even when trailing data is to go, and it does not count as a
            // change.
            if (plan.Removes(Cat.Trailer) && d.AsSpan(end).IndexOfAnyExcept((byte)0) >= 0) changed = true;
            else o.Write(d, end, d.Length - end);
        }
        // Blocks lie back to back, so with nothing dropped the output would equal d, and the input
        // array itself is returned.
        return changed ? o.ToArray() : d;
    }
}
