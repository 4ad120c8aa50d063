/*
 * Builds JPEG and TIFF files byte by byte: TIFF directories, JPEG segments, IPTC datasets, an XMP
 * packet and an MPF index. The tests check that Registry reads these files and that cleaning
 * removes exactly what each plan names. Tif lays out directories and their out-of-line values;
 * Seg, Jpg, App1, Ps and Mpf wrap them into JPEG segments; Photo and TiffPicture combine them into
 * full pictures. Levels is the shared check: at three levels it cleans through Clean, reads the
 * copy back and compares what was kept. Further tests cover raw files, edits, damaged blocks and
 * how the EXIF block is rewritten.
 */
using System.Text;

namespace Veil.Tests;

public class ExifTests
{
    /// <summary>A TIFF entry: its tag, its type and its value as little-endian bytes; Dir, when set, makes it point at that directory.</summary>
    record Entry(ushort Tag, ushort Type, byte[] V, int Dir = 0);

    /// <summary>
    /// ASCII (type 2) with its closing NUL, so the count Tif writes includes the NUL.
    /// </summary>
    static Entry A(ushort tag, string s) => new(tag, 2, [.. Encoding.ASCII.GetBytes(s), 0]);
    /// <summary>
    /// A LONG of exactly 4 bytes, which Tif stores inside the entry.
    /// </summary>
    static Entry L(ushort tag, uint v) => new(tag, 4, BitConverter.GetBytes(v));
    /// <summary>
    /// RATIONALs (type 5): each pair of uints is a numerator then a denominator, 8 bytes per value.
    /// </summary>
    static Entry R(ushort tag, params uint[] v) => new(tag, 5, v.SelectMany(BitConverter.GetBytes).ToArray());
    /// <summary>
    /// A LONG with no bytes; Tif replaces it with the offset of directory dir, which is how the
    /// EXIF and GPS pointers are written.
    /// </summary>
    static Entry P(ushort tag, int dir) => new(tag, 4, [], dir);

    /// <summary>A little-endian TIFF of the directories in order, the first chained to directory
    /// <paramref name="next"/> (0: none). A LONG longer than 4 bytes is stored after the directories and pointed at.</summary>
    static byte[] Tif(int next, params Entry[][] dirs)
    {
        // Directory i starts at pos[i]. After the 8-byte header, each directory takes 2 bytes for
        // its count, 12 per entry and 4 for the next link. Directories of 6 and 2 entries
        // therefore sit at 8 and 86, and p ends at 116, where the out-of-line values begin.
        var pos = new int[dirs.Length];
        int p = 8;
        for (int i = 0; i < dirs.Length; i++) { pos[i] = p; p += 6 + 12 * dirs[i].Length; }
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var data = new MemoryStream();
        // Byte order II, the 42 marker, and the first directory at offset 8.
        w.Write("II*\0"u8); w.Write(8);
        for (int i = 0; i < dirs.Length; i++)
        {
            w.Write((ushort)dirs[i].Length);
            foreach (var e in dirs[i])
            {
                // A LONG that is not exactly 4 bytes is treated as a pointer. Its count is written
                // as 1 and its bytes go to the data area, which is how the thumbnail and strip
                // bytes are placed.
                bool ptr = e.Type == 4 && e.V.Length != 4;
                // Pointer entries carry the start of their directory in place of their own empty
                // bytes; those 4 bytes then fit inline.
                var v = e.Dir > 0 ? BitConverter.GetBytes(pos[e.Dir]) : e.V;
                w.Write(e.Tag); w.Write(e.Type);
                // The count is the byte length divided by the type's size: SHORT 2, LONG 4,
                // RATIONAL 8, anything else 1. Three rationals in 24 bytes give a count of 3.
                w.Write(ptr ? 1 : v.Length / (e.Type switch { 3 => 2, 4 => 4, 5 => 8, _ => 1 }));
                // Values of up to 4 bytes are zero-padded into the entry. Longer ones are appended
                // to the data area, which starts at p, and each is kept at an even offset.
                if (v.Length <= 4) w.Write([.. v, .. new byte[4 - v.Length]]);
                else { w.Write(p + (int)data.Length); data.Write(v); if (data.Length % 2 == 1) data.WriteByte(0); }
            }
            // Only the first directory links onward, to pos[next]; every other directory ends the
            // chain with 0, so it is reached only through a pointer entry.
            w.Write(i == 0 && next > 0 ? pos[next] : 0);
        }
        // The data area follows the last directory, which is where the offsets written above
        // point.
        w.Write(data.ToArray());
        return ms.ToArray();
    }

    static byte[] Seg(byte marker, string head, byte[] body)
    {
        byte[] b = [.. Encoding.Latin1.GetBytes(head), .. body];
        // The big-endian length field counts its own 2 bytes: a 2-byte comment gives 0x0004.
        return [0xFF, marker, (byte)((b.Length + 2) >> 8), (byte)(b.Length + 2), .. b];
    }

    /// <summary>
    /// A short start-of-scan segment, a few bytes of scan data and the end-of-image marker, so Jpg
    /// always produces a whole picture.
    /// </summary>
    static readonly byte[] Scan = [0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0, 1, 2, 3, 0xFF, 0xD9];
    /// <summary>
    /// Start-of-image marker, then the segments in the order given, then Scan.
    /// </summary>
    static byte[] Jpg(params byte[][] segs) => [0xFF, 0xD8, .. segs.SelectMany(s => s), .. Scan];
    static byte[] App1(byte[] tiff) => Seg(0xE1, "Exif\0\0", tiff);

    /// <summary>
    /// An empty JPEG used as the embedded thumbnail.
    /// </summary>
    static readonly byte[] Thumb = Jpg();
    /// <summary>
    /// GPS directory: version, N at deg°30'0", and E at 2°. With the default 48 a reader gives
    /// 48.5.
    /// </summary>
    static Entry[] Gps(uint deg) => [new(0, 1, [2, 3, 0, 0]), A(1, "N"), R(2, deg, 1, 30, 1, 0, 1), A(3, "E"), R(4, 2, 1, 0, 1, 0, 1)];

    /// <summary>A camera's EXIF: make, artist, copyright, orientation; the date and exposure; a position; a preview.</summary>
    static byte[] CameraExif(uint deg = 48) => Tif(3,
        [A(271, "Acme"), A(315, "Ann"), A(33432, "(c) Ann"), new(274, 3, [6, 0]), P(34665, 1), P(34853, 2)],
        [A(36867, "2020:01:02 03:04:05"), R(33434, 1, 100)],
        Gps(deg),
        [new(259, 3, [6, 0]), new(513, 4, Thumb), L(514, (uint)Thumb.Length)]);

    /// <summary>
    /// Each IPTC dataset is 0x1C, record 2, its id, and a 2-byte length whose high byte is always
    /// 0, so values must stay under 256 bytes.
    /// </summary>
    static byte[] Iim(params (int Id, string V)[] sets)
        => [.. sets.SelectMany(s => (byte[])[0x1C, 2, (byte)s.Id, 0, (byte)s.V.Length, .. Encoding.Latin1.GetBytes(s.V)])];
    /// <summary>
    /// An APP13 segment with one resource: signature, id 0x0404, an empty padded name, a big-endian
    /// size and the IPTC data, padded to an even length.
    /// </summary>
    static byte[] Ps(byte[] iim) => Seg(0xED, "Photoshop 3.0\0", [.. "8BIM"u8, 4, 4, 0, 0, .. Bin.B32((uint)iim.Length), .. iim, .. new byte[iim.Length & 1]]);
    /// <summary>
    /// Dataset 0 is the record version, which the tests treat separately from the content datasets
    /// after it.
    /// </summary>
    static readonly byte[] People = Iim((0, "\0\u0004"), (80, "Ann"), (90, "Paris"), (116, "(c) Ann"), (25, "holiday"), (55, "20200102"));
    static readonly byte[] XmpPacket = Encoding.UTF8.GetBytes(
        "<x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'>" +
        "<rdf:Description rdf:about='' xmlns:photoshop='http://ns.adobe.com/photoshop/1.0/' xmlns:xmp='http://ns.adobe.com/xap/1.0/'" +
        " photoshop:City='Paris' photoshop:DateCreated='2020-01-02' xmp:CreatorTool='Cam 1.0'/></rdf:RDF></x:xmpmeta>");

    /// <summary>The MPF index, its second entry giving the further picture's length and place from the index.</summary>
    static byte[] Mpf(int size, int off)
        => Seg(0xE2, "MPF\0", Tif(0, [new Entry(0xB002, 7, [.. new byte[20], .. BitConverter.GetBytes(size), .. BitConverter.GetBytes(off), 0, 0, 0, 0])]));

    /// <summary>A phone's JPEG: EXIF, XMP, IPTC inside Photoshop, a comment, a further picture with its own position, and a trailer.</summary>
    static byte[] Photo()
    {
        // The further picture carries only a position of its own (40° N), reached through a GPS
        // pointer.
        var extra = Jpg(App1(Tif(0, [P(34853, 1)], Gps(40))));
        byte[][] segs = [App1(CameraExif()), Seg(0xE1, Xmp.JpegHeader, XmpPacket), Ps(People), Seg(0xFE, "", "a comment"u8.ToArray())];
        // index is where the TIFF inside the MPF segment starts: after the 2-byte start marker,
        // the other segments, and the segment's marker, length and 4-byte MPF\0 header. The MPF
        // segment has a fixed size whatever numbers it holds, so building the picture once with
        // zeros gives its final length.
        int index = 2 + segs.Sum(s => s.Length) + 8, length = Jpg([.. segs, Mpf(0, 0)]).Length;
        // The further picture starts right after the first picture's end, so its offset from the
        // index is length - index; the trailer bytes come last.
        return [.. Jpg([.. segs, Mpf(extra.Length, length - index)]), .. extra, .. "TRAILER-DATA"u8];
    }

    /// <summary>
    /// Eight recognisable bytes used as the strip, so its offset can be found again in the cleaned
    /// file.
    /// </summary>
    static readonly byte[] Pixels = "PIXELS!!"u8.ToArray();
    /// <summary>
    /// Width 2, height 1, uncompressed. The 8-byte strip is written out of line and entry 273
    /// points at it. IPTC (33723) and XMP (700) sit inside the first directory.
    /// </summary>
    static byte[] TiffPicture() => Tif(0,
        [L(256, 2), L(257, 1), new(259, 3, [1, 0]), new(273, 4, Pixels), L(279, 8), A(271, "Acme"), A(315, "Ann"),
         new(33723, 7, Iim((90, "Paris"), (55, "20200102"))), new(700, 1, XmpPacket), P(34665, 1), P(34853, 2)],
        [A(36867, "2020:01:02 03:04:05")], Gps(48));

    static string Clean(string src, Plan plan, string name)
    {
        // The copy is written beside the source under the given name.
        var dst = Path.Combine(Path.GetDirectoryName(src)!, name);
        Registry.For(src, out _)!.Clean(src, dst, plan);
        return dst;
    }

    /// <summary>Cleans at each level and reads back: what the level removes is gone, everything else is as it was.</summary>
    static Dictionary<Level, Report> Levels(string src)
    {
        // The source must read without a problem and give 48.5 from the default GPS directory
        // before anything is cleaned.
        var before = Registry.Inspect(src);
        Assert.Null(before.Problem);
        Assert.Equal(48.5, before.Lat);
        var res = new Dictionary<Level, Report>();
        foreach (var level in new[] { Level.Location, Level.Personal, Level.Everything })
        {
            var plan = Plan.For(level);
            // Each level writes its own file, named after the level with the source's extension,
            // so later checks can reopen it.
            var after = res[level] = Registry.Inspect(Clean(src, plan, level + Path.GetExtension(src)));
            // Fields the plan leaves, minus structural ones and thumbnails, rendered as text and
            // sorted, so only content the level must keep is compared.
            IEnumerable<string> Kept(Report r) => r.Fields.Where(f => f.Cat is not (Cat.Structural or Cat.Thumbnail) && !plan.Removes(f.Cat)).Select(f => f.ToString()).Order();
            Assert.Null(after.Problem);
            // The source has to hold something the plan removes, otherwise an empty result after
            // cleaning would prove nothing.
            Assert.NotEmpty(before.Hit(plan));
            Assert.Empty(after.Hit(plan));
            Assert.Equal(Kept(before), Kept(after));
            // Every level tested here removes the position.
            Assert.Null(after.Lat);
        }
        return res;
    }

    [Fact]
    public void JpegAtLevels()
    {
        using var t = new Temp();
        var r = Levels(t.File("a.jpg", Photo()));
        // Location keeps the embedded thumbnail byte for byte and the IPTC author.
        Assert.Equal(Thumb, r[Level.Location].Thumbnail);
        Assert.Contains(r[Level.Location].Fields, f => f.Source == "IPTC" && f.Value == "Ann");
        // At every level, the second picture in the file is still listed.
        Assert.All(r.Values, a => Assert.Contains(a.Fields, f => f.Name == "Picture 2 in this file" && f.Value.Contains("phones")));
    }

    [Fact]
    public void TiffAtLevels()
    {
        using var t = new Temp();
        var src = t.File("a.tif", TiffPicture());
        var r = Levels(src);
        Assert.Equal("TIFF", r[Level.Personal].Format);
        Assert.Contains(r[Level.Personal].Fields, f => f.Source == "IPTC" && f.Cat == Cat.DateTaken);
        // In every cleaned TIFF, the pixels sit at the same offset as in the source.
        foreach (var level in r.Keys)
            Assert.Equal(File.ReadAllBytes(src).AsSpan().IndexOf(Pixels), File.ReadAllBytes(Path.Combine(t.Dir, level + ".tif")).AsSpan().IndexOf(Pixels));
    }

    [Fact]
    public void RawReadAndRefused()
    {
        using var t = new Temp();
        var src = t.File("a.dng", Tif(0, [A(271, "Acme"), L(256, 2), P(34853, 1)], Gps(48)));
        var r = Registry.Inspect(src);
        // A DNG is read like a TIFF and its fields and position are reported, but it is marked raw
        // and not cleanable, so Clean throws.
        Assert.Equal(("RAW (DNG)", FileKind.Raw, false), (r.Format, r.Kind, r.CanClean));
        Assert.Contains(r.Fields, f => f.Cat == Cat.Device && f.Value == "Acme");
        Assert.Equal(48.5, r.Lat);
        Assert.Throws<VeilException>(() => Clean(src, Plan.For(Level.Everything), "b.dng"));
        // Olympus raws begin "IIRO" where TIFF has its 42.
        var orf = Tif(0, [A(271, "Acme")]);
        (orf[2], orf[3]) = ((byte)'R', (byte)'O');
        Assert.Equal("RAW (ORF)", Registry.Inspect(t.File("a.orf", orf)).Format);
    }

    [Fact]
    public void EditsWrittenAndReadBack()
    {
        using var t = new Temp();
        var set = new Plan { Level = Level.EditOnly, Remove = [], Edits = new() { Author = "Zoe", Copyright = "CC0", SetDate = new(2021, 5, 6, 7, 8, 9), Gps = (51.5, -0.25) } };
        // A second plan that only moves the date one day forward.
        var shift = new Plan { Level = Level.EditOnly, Remove = [], Edits = new() { ShiftDate = TimeSpan.FromDays(1) } };
        // The plain JPEG has no EXIF block: one is made for the edits.
        foreach (var (name, data) in new[] { ("a.jpg", Photo()), ("b.jpg", Jpg(Seg(0xFE, "", "hi"u8.ToArray()))), ("c.tif", TiffPicture()) })
        {
            var once = Clean(t.File(name, data), set, "1" + name);
            Assert.Equal("2021:05:06 07:08:09", Registry.Inspect(once).Fields.Single(f => f.Cat == Cat.DateTaken).Value);
            var r = Registry.Inspect(Clean(once, shift, "2" + name));
            Assert.Equal(["Zoe", "CC0", "2021:05:07 07:08:09"], new[] { Cat.Author, Cat.Copyright, Cat.DateTaken }.Select(c => r.Fields.Single(f => f.Cat == c).Value));
            // The position is compared after rounding to 5 decimal places.
            Assert.Equal((51.5, -0.25), (Math.Round(r.Lat!.Value, 5), Math.Round(r.Lon!.Value, 5)));
        }
    }

    [Fact]
    public void DamagedBlocksGoOnlyWhenThePlanRemovesWhatTheyMayHide()
    {
        using var t = new Temp();
        // The EXIF body points its first directory at offset 256, far past its 12 bytes; the IPTC
        // dataset claims 99 bytes but holds 1; the comment is intact.
        byte[] exif = App1("II*\0\0\u0001\0\0junk"u8.ToArray()), iptc = Ps([0x1C, 2, 80, 0, 99, (byte)'A']), com = Seg(0xFE, "", "hi"u8.ToArray());
        var src = t.File("a.jpg", Jpg(exif, iptc, com));
        Assert.Equal(["EXIF block that cannot be read", "Photoshop block that cannot be read", "Comment"], Registry.Inspect(src).Fields.Select(f => f.Name));
        // Removing only comments leaves both damaged blocks exactly as they were.
        Assert.Equal(Jpg(exif, iptc), File.ReadAllBytes(Clean(src, new Plan { Level = Level.Custom, Remove = [Cat.Comment] }, "b.jpg")));
        // Location drops both damaged blocks and keeps the comment.
        Assert.Equal(Jpg(com), File.ReadAllBytes(Clean(src, Plan.For(Level.Location), "c.jpg")));
        // Inside a TIFF, a damaged XMP entry is reported as such and goes the same way.
        var tif = t.File("a.tif", Tif(0, [L(256, 2), new(700, 1, "<not xmp>"u8.ToArray())]));
        Assert.Contains(Registry.Inspect(tif).Fields, f => f.Name == "XMP block that cannot be read");
        // After Location cleaning, no field of category Other remains.
        Assert.DoesNotContain(Registry.Inspect(Clean(tif, Plan.For(Level.Location), "b.tif")).Fields, f => f.Cat == Cat.Other);
    }

    [Fact]
    public void ExifBlockKeptWholeDroppedOrBlankedInPlace()
    {
        using var t = new Temp();
        var personal = Plan.For(Level.Personal);
        // Nothing the level removes: the file comes back as it was.
        var same = Jpg(App1(Tif(0, [new(274, 3, [1, 0]), P(34665, 1)], [R(33434, 1, 100)])), Ps(Iim((0, "\0\u0004"), (55, "20200102"))));
        // Orientation, exposure, the IPTC version and the date are all kept at Personal, so the
        // output bytes equal the input.
        Assert.Equal(same, File.ReadAllBytes(Clean(t.File("a.jpg", same), personal, "a2.jpg")));
        // Nothing left: the EXIF block goes, and so does IPTC with only its version left.
        var bare = Jpg(App1(Tif(0, [A(271, "Acme")])), Ps(Iim((0, "\0\u0004"), (80, "Ann"))));
        // Make and author go, which leaves an empty EXIF block and IPTC holding only its version.
        // Both segments are dropped, and only the bare JPEG remains.
        Assert.Equal(Jpg(), File.ReadAllBytes(Clean(t.File("b.jpg", bare), personal, "b2.jpg")));
        // The block is rebuilt smaller, except around a maker note, which cannot be moved: there the position is blanked where it lies.
        foreach (var tag in new ushort[] { 37500, 37510 })
        {
            // A GPS pointer in the first directory, and the tag under test in the EXIF directory.
            var src = Jpg(App1(Tif(0, [P(34665, 1), P(34853, 2)], [new(tag, 7, "Nikon\0notes"u8.ToArray())], Gps(48))));
            var r = Registry.Inspect(Clean(t.File($"{tag}.jpg", src), Plan.For(Level.Location), $"{tag}-2.jpg"));
            // Only with 37500 does the file keep its size, with the position blanked where it
            // lies; with 37510 the block is rebuilt and shrinks.
            Assert.Equal(tag == 37500, r.Size == src.Length);
            // Either way the position is gone and two fields are left.
            Assert.True(r.Size <= src.Length && r.Lat == null && !r.Has(Cat.Gps) && r.Fields.Count == 2);
        }
    }
}
