/*
 * Builds PNG, GIF, WebP, FLAC and MP3 files from byte pieces and checks, through Registry, which
 * metadata categories each format reports. It also checks which categories remain after cleaning
 * at the Location, Personal and Everything levels. B joins pieces; Chunk, Png, Riff, Rc, Fb,
 * Vorbis, Frame and Id3 wrap them in each format's containers; ExifBlock, Icc, Rdf and Packet
 * supply the embedded metadata. Clean writes a copy, rereads it and requires it to read without a
 * problem, and Levels turns the three cleaned copies into summaries of categories and EXIF names.
 * The last tests feed damaged files that must report a problem and be refused.
 */
using System.IO.Compression;
using System.Text;

namespace Veil.Tests;

/// <summary>PNG, GIF, WebP, FLAC and MP3 read and cleaned through Registry, with files built here.</summary>
public class FormatTests
{
    // Bytes from pieces: strings as UTF-8, byte arrays as they are, numbers as one byte.
    static byte[] B(params object[] parts) => [.. parts.SelectMany(p => p switch
    {
        string s => Encoding.UTF8.GetBytes(s), byte[] b => b, int i => [(byte)i], _ => throw new ArgumentException(),
    })];
    /// <summary>
    /// Little-endian, as the TIFF, RIFF and Vorbis pieces need; Bin.B32 without false is
    /// big-endian, as used for PNG, ICC and ID3.
    /// </summary>
    static byte[] L16(int v) => Bin.B16((ushort)v, false);
    static byte[] L32(long v) => Bin.B32((uint)v, false);
    /// <summary>
    /// zlib-wrapped deflate, which is the form a zTXt chunk holds.
    /// </summary>
    static byte[] Deflate(string s)
    {
        var o = new MemoryStream();
        using (var z = new ZLibStream(o, CompressionLevel.Optimal)) z.Write(Encoding.UTF8.GetBytes(s));
        return o.ToArray();
    }

    /// <summary>
    /// The XMP position uses degrees plus decimal minutes: 48,51.3456N is 48 + 51.3456/60 ≈
    /// 48.8558.
    /// </summary>
    const string Rdf = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
        + "<rdf:Description xmlns:exif=\"http://ns.adobe.com/exif/1.0/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" "
        + "exif:GPSLatitude=\"48,51.3456N\" exif:GPSLongitude=\"2,17.67E\" xmp:CreatorTool=\"Snap 1.0\"/></rdf:RDF></x:xmpmeta>";
    /// <summary>
    /// Opens xmpmeta and never closes it, so the packet cannot be parsed.
    /// </summary>
    const string Broken = "<x:xmpmeta><?xpacket end=\"w\"?>";
    const string Packet = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" + Rdf + "<?xpacket end=\"w\"?>";

    // An EXIF block: Artist "Ann" and a GPS directory at 48°51'20.74" N, 2°17'40.20" E.
    static byte[] Entry(int tag, int type, int count, object value) => B(L16(tag), L16(type), L32(count), value);
    /// <summary>
    /// IFD0 at 8 holds 2 entries and ends at 8+2+24+4 = 38, where the 4-entry GPS directory starts;
    /// that ends at 38+2+48+4 = 92. Latitude's three rationals therefore sit at 92 and longitude's
    /// at 116. Since 2074/100 is 20.74 seconds, the latitude is 48 + 51/60 + 20.74/3600 ≈ 48.8558.
    /// </summary>
    static readonly byte[] ExifBlock = B("II*\0", L32(8), L16(2), Entry(315, 2, 4, "Ann\0"), Entry(34853, 4, 1, L32(38)), L32(0),
        L16(4), Entry(1, 2, 2, "N\0\0\0"), Entry(2, 5, 3, L32(92)), Entry(3, 2, 2, "E\0\0\0"), Entry(4, 5, 3, L32(116)), L32(0),
        L32(48), L32(1), L32(51), L32(1), L32(2074), L32(100), L32(2), L32(1), L32(17), L32(1), L32(4020), L32(100));

    // A colour profile whose description is in the V4 form (UTF-16) and says what it is called.
    static byte[] Icc(string name)
    {
        // A blank 128-byte header, then a tag table with one desc entry at 144 (128 + 4 + 12),
        // then an mluc record. The record's 16-byte head and 12-byte entry put the name 28 bytes
        // from the tag's start, so the tag size is the name's length + 28.
        var n = Encoding.BigEndianUnicode.GetBytes(name);
        return B(new byte[128], Bin.B32(1), "desc", Bin.B32(144), Bin.B32((uint)n.Length + 28), "mluc", new byte[4], Bin.B32(1), Bin.B32(12),
            "enUS", Bin.B32((uint)n.Length), Bin.B32(28), n);
    }

    static byte[] Chunk(string type, params object[] data)
    {
        // The length counts only the data, hence minus the 4 type bytes, while the CRC covers type
        // and data together.
        var kd = B(type, B(data));
        return B(Bin.B32((uint)kd.Length - 4), kd, Bin.B32(Bin.Crc32(kd)));
    }
    /// <summary>
    /// Signature, a zeroed IHDR, the given chunks, then IDAT and IEND, so every chunk passed sits
    /// between the header and the picture data.
    /// </summary>
    static byte[] Png(params byte[][] chunks) =>
        B([new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, Chunk("IHDR", new byte[13]), .. chunks, Chunk("IDAT", 1, 2), Chunk("IEND")]);

    /// <summary>
    /// A run of 258 bytes placed after the XMP packet in the GIF application blocks below.
    /// </summary>
    static readonly byte[] Magic = B(1, Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray(), 0);
    /// <summary>
    /// The RIFF size counts WEBP plus the chunks.
    /// </summary>
    static byte[] Riff(params byte[][] chunks) { var b = B(chunks); return B("RIFF", L32(b.Length + 4), "WEBP", b); }
    /// <summary>
    /// Odd-length data gets one zero pad byte, which is not counted in the length.
    /// </summary>
    static byte[] Rc(string type, params object[] data) { var d = B(data); return B(type, L32(d.Length), d, new byte[d.Length % 2]); }
    /// <summary>
    /// A VP8 frame header giving width 16 and height 8, which the VP8X canvas written later has to
    /// match.
    /// </summary>
    static readonly byte[] Vp8 = Rc("VP8 ", 0, 0, 0, 0x9D, 1, 0x2A, 16, 0, 8, 0);

    // A FLAC file's metadata blocks: the type with the last flag, a 24-bit length, the data.
    static byte[] Fb(int type, params object[] data) { var d = B(data); return B(type, d.Length >> 16, d.Length >> 8 & 0xFF, d.Length & 0xFF, d); }
    /// <summary>
    /// Little-endian UTF-8 byte lengths: the vendor, then the number of comments, then each comment
    /// with its length.
    /// </summary>
    static byte[] Vorbis(string vendor, params string[] comments) =>
        B([L32(Encoding.UTF8.GetByteCount(vendor)), vendor, L32(comments.Length), .. comments.Select(c => B(L32(Encoding.UTF8.GetByteCount(c)), c))]);

    // ID3v2.3 frames and the tag around them; an MPEG frame of silence; an ID3v1 tag.
    static byte[] Frame(string id, params object[] data) { var d = B(data); return B(id, Bin.B32((uint)d.Length), 0, 0, d); }
    /// <summary>
    /// The tag size is syncsafe, 7 bits per byte: 300 bytes of frames give 0, 0, 2, 44.
    /// </summary>
    static byte[] Id3(params byte[][] frames)
    {
        var b = B(frames);
        return B("ID3", 3, 0, 0, b.Length >> 21 & 0x7F, b.Length >> 14 & 0x7F, b.Length >> 7 & 0x7F, b.Length & 0x7F, b);
    }
    /// <summary>
    /// An MPEG audio frame header followed by 200 zero bytes.
    /// </summary>
    static readonly byte[] Sound = B(0xFF, 0xFB, 0x90, 0x00, new byte[200]);
    /// <summary>
    /// Pads a string with zeros to the fixed ID3v1 width n.
    /// </summary>
    static byte[] Field(string s, int n) => B(s, new byte[n - s.Length]);

    static string Exif(Report r) => string.Join(",", r.Fields.Where(f => f.Source.StartsWith("EXIF")).Select(f => f.Name));
    /// <summary>
    /// Order sorts categories by their enum value, so the expected strings follow that order, not
    /// the alphabet.
    /// </summary>
    static string Cats(Report r) => string.Join(",", r.Fields.Select(f => f.Cat).Distinct().Order());

    /// <summary>Cleans as the program does and reads the copy back.</summary>
    static Report Clean(string src, Plan plan, string name)
    {
        // Named after the level, keeping the extension so that Registry picks the same format when
        // it reads the copy.
        var dst = Path.Combine(Path.GetDirectoryName(src)!, name + Path.GetExtension(src));
        Registry.For(src, out _)!.Clean(src, dst, plan);
        var r = Registry.Inspect(dst);
        Assert.Null(r.Problem);
        return r;
    }

    /// <summary>
    /// One summary per level: the distinct categories, then the names of the EXIF fields after a
    /// slash when there are any.
    /// </summary>
    static string[] Levels(string src) =>
        [.. new[] { Level.Location, Level.Personal, Level.Everything }.Select(l => Clean(src, Plan.For(l), l.ToString()))
            .Select(r => string.Join(" / ", new[] { Cats(r), Exif(r) }.Where(s => s.Length > 0)))];

    [Fact]
    public void PngTextChunksAndXmpGoByLevel()
    {
        using var t = new Temp();
        // The tIME bytes 0x07E8, 5, 1, 12, 0, 0 read as 2024-05-01 12:00:00, and the trailing junk
        // after IEND is reported as a Trailer.
        var src = t.File("a.png", B(Png(Chunk("gAMA", 0, 0, 0xB1, 0x8F), Chunk("pHYs", new byte[9]), Chunk("tIME", 7, 0xE8, 5, 1, 12, 0, 0),
            Chunk("tEXt", "Author\0Ann"), Chunk("zTXt", "Comment\0", 0, Deflate("hello")), Chunk("iTXt", "Location\0\0\0\0\0Paris"),
            Chunk("iTXt", "XML:com.adobe.xmp\0\0\0\0\0", Packet), Chunk("tEXt", "Creation Time\02024"), Chunk("eXIf", ExifBlock)), "junk"));
        var r = Registry.Inspect(src);
        Assert.Equal("PNG", r.Format);
        Assert.Equal("Gps,Place,Software,Author,DateTaken,DateOther,Comment,Trailer,Technical,Colour", Cats(r));
        Assert.Equal("hello", r.Fields.Single(f => f.Cat == Cat.Comment).Value);
        Assert.Equal("2024-05-01 12:00:00 UTC", r.Fields.Single(f => f.Cat == Cat.DateOther).Value);
        // Latitude from EXIF and from XMP both come to 48.8558.
        Assert.Equal(48.8558, r.Lat!.Value, 4);
        Assert.Equal("Artist,GPS block,Latitude hemisphere,Latitude,Longitude hemisphere,Longitude", Exif(r));
        // Location removes Gps and Place and keeps the EXIF Artist but not its GPS directory;
        // Personal leaves dates, technical data and colour; Everything leaves colour alone.
        Assert.Equal(["Software,Author,DateTaken,DateOther,Comment,Trailer,Technical,Colour / Artist", "DateTaken,DateOther,Technical,Colour", "Colour"],
            Levels(src));
    }

    [Fact]
    public void GifCommentXmpAndApplicationBlocksGoByLevel()
    {
        using var t = new Temp();
        // Flag 0x80 marks a global colour table of 2 entries, hence 6 bytes. Then come a graphic
        // control extension, a comment, the XMP application block, an unknown application block, a
        // colour-profile block, the image, the trailer and junk.
        var src = t.File("a.gif", B("GIF89a", 1, 0, 1, 0, 0x80, 0, 0, new byte[6], 0x21, 0xF9, 4, 0, 0, 0, 0, 0,
            0x21, 0xFE, 5, "hello", 0, 0x21, 0xFF, 11, "XMP DataXMP", Packet, Magic, 0x21, 0xFF, 11, "XYZAPP01abc", 3, "abc", 0,
            0x21, 0xFF, 11, "ICCRGBG1012", 2, 0, 0, 0, 0x2C, new byte[8], 0, 2, 2, 0x44, 1, 0, 0x3B, "junk"));
        var r = Registry.Inspect(src);
        // The XMP packet supplies both the position and the software.
        Assert.Equal("Gps,Software,Comment,Trailer,Other,Colour", Cats(r));
        Assert.Equal("hello", r.Fields.Single(f => f.Cat == Cat.Comment).Value);
        Assert.Equal(["Software,Comment,Trailer,Other,Colour", "Colour", "Colour"], Levels(src));
    }

    [Fact]
    public void WebpXmpProfileAndChunksGoByLevelWithTheFlagsFollowing()
    {
        using var t = new Temp();
        // The VP8X flag byte sits at offset 20, after the 12-byte RIFF header and the 8-byte chunk
        // header. In it the profile is 0x20, EXIF 0x08 and XMP 0x04, so 0x2C marks all three. The
        // unknown ZZZZ chunk and the trailing junk show up as Other and Trailer.
        var src = t.File("a.webp", B(Riff(Rc("VP8X", 0x2C, new byte[9]), Rc("ICCP", Icc("Display P3")), Vp8, Rc("ZZZZ", "odd"), Rc("EXIF", ExifBlock), Rc("XMP ", Packet)), "junk"));
        var r = Registry.Inspect(src);
        Assert.Equal("Gps,Software,Author,Trailer,Other,Colour", Cats(r));
        Assert.Equal("Display P3", r.Fields.Single(f => f.Cat == Cat.Colour).Value);
        Assert.Equal("Artist,GPS block,Latitude hemisphere,Latitude,Longitude hemisphere,Longitude", Exif(r));
        Assert.Equal(["Software,Author,Trailer,Other,Colour / Artist", "Colour", "Colour"], Levels(src));
        // The header's flags say what is still there: colour profile, EXIF and XMP, then the colour profile alone.
        Assert.Equal([0x2C, 0x20], new[] { "Location", "Personal" }.Select(l => File.ReadAllBytes(Path.Combine(t.Dir, l + ".webp"))[20]));
    }

    [Fact]
    public void EditsAreWrittenIntoPngAndWebpAndReadBack()
    {
        using var t = new Temp();
        static string Said(Report r) => string.Join("|", r.Fields.Where(f => f.Cat is Cat.Author or Cat.Copyright or Cat.DateTaken).Select(f => f.Value));
        var set = new Plan { Level = Level.EditOnly, Remove = [], Edits = new() { Author = "Jo", Copyright = "Jo 2020", SetDate = new(2020, 1, 2, 3, 4, 5), Gps = (-33.8568, 151.2153) } };
        var shift = new Plan { Level = Level.EditOnly, Remove = [], Edits = new() { ShiftDate = TimeSpan.FromDays(1) } };
        // The author and place said elsewhere in the file go with the edit, so only the new ones are read back.
        foreach (var src in new[] { t.File("a.png", Png(Chunk("tEXt", "Author\0Ann"), Chunk("iTXt", "XML:com.adobe.xmp\0\0\0\0\0", Packet))),
            t.File("a.webp", Riff(Vp8, Rc("XMP ", Packet))) })
        {
            // A new EXIF block is made for the edits; a second edit changes the one now there.
            var r = Clean(src, set, "set");
            Assert.Equal("Jo|Jo 2020|2020:01:02 03:04:05", Said(r));
            Assert.Equal(-33.8568, r.Lat!.Value, 4);
            Assert.Equal(151.2153, r.Lon!.Value, 4);
            // Reopens the set copy and shifts its date one day, so 2020:01:02 becomes 2020:01:03.
            Assert.Equal("Jo|Jo 2020|2020:01:03 03:04:05", Said(Clean(Path.Combine(t.Dir, "set" + Path.GetExtension(src)), shift, "shifted")));
        }
        // The WebP gained the header a picture with EXIF needs: EXIF and XMP flagged, the canvas 16 by 8, EXIF before XMP.
        var w = File.ReadAllBytes(Path.Combine(t.Dir, "set.webp"));
        Assert.Equal("VP8X", Encoding.ASCII.GetString(w, 12, 4));
        // Flags 0x0C are EXIF plus XMP with no profile. The canvas is stored as width-1 and
        // height-1, so the 16 by 8 frame gives 15 and 7.
        Assert.Equal([0x0C, 15, 7], new[] { w[20], w[24], w[27] });
        Assert.True(Bin.IndexOf(w, "EXIF"u8) < Bin.IndexOf(w, "XMP "u8));
    }

    [Fact]
    public void FlacTagsCoverAndVendorGoByLevel()
    {
        using var t = new Temp();
        // A 34-byte stream description, a Vorbis comment block, and a picture block marked last
        // (0x80 | 6), followed by the sound.
        var src = t.File("a.flac", B("fLaC", Fb(0, new byte[34]), Fb(4, Vorbis("libFLAC 1.4.3", "ARTIST=Ann", "TITLE=Song", "COMMENT=hi",
            "LOCATION=Paris", "DATE=2024", "replaygain_track_gain=-3 dB", "MOOD=calm")), Fb(0x86, 0, 0, 0, 3, "png"), Sound));
        var r = Registry.Inspect(src);
        Assert.Equal("Place,Software,Author,DateTaken,Comment,Other,Technical", Cats(r));
        // A replay gain comment counts as Technical, not Other.
        Assert.Equal(Cat.Technical, r.Fields.Single(f => f.Key == "replaygain_track_gain").Cat);
        // Everything leaves no category at all.
        Assert.Equal(["Software,Author,DateTaken,Comment,Other,Technical", "DateTaken,Technical", ""], Levels(src));
        // The cover was the last block: the flag moves to the one now last, and the sound is untouched.
        Assert.EndsWith(Convert.ToHexString(Sound), Convert.ToHexString(File.ReadAllBytes(Path.Combine(t.Dir, "Everything.flac"))));
    }

    [Fact]
    public void Mp3FramesAndId3v1GoByLevel()
    {
        using var t = new Temp();
        // The ID3v2 frames are followed by the sound and then a 128-byte ID3v1 tag: TAG, title,
        // artist, album, year, comment and genre.
        var src = t.File("a.mp3", B(Id3(Frame("TIT2", 0, "Song"), Frame("TPE1", 0, "Ann"), Frame("COMM", 0, "eng\0hi"), Frame("TSSE", 0, "LAME"),
            Frame("TYER", 0, "2024"), Frame("TXXX", 0, "replaygain_track_gain\0-3 dB"), Frame("TXXX", 0, "Mood\0calm"),
            Frame("APIC", 0, "image/png\0", 3, 0, "png")), Sound,
            "TAG", Field("Song", 30), Field("Ann", 30), Field("", 30), "2024", Field("", 30), 0));
        var r = Registry.Inspect(src);
        Assert.Equal("Software,Author,DateTaken,Comment,Other,Technical", Cats(r));
        Assert.Equal("hi", r.Fields.Single(f => f.Cat == Cat.Comment).Value);
        Assert.Equal(["Software,Author,DateTaken,Comment,Other,Technical", "DateTaken,Technical", ""], Levels(src));
        // Nothing at the location level: the copy is the same bytes.
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(t.Dir, "Location.mp3")));
        // Personal keeps the ID3v1 title and year but not the artist.
        Assert.Equal("Song,2024", string.Join(",", Clean(src, Plan.For(Level.Personal), "p").Fields.Where(f => f.Source == "ID3v1").Select(f => f.Value)));
    }

    [Fact]
    public void UnreadableBlocksAreReportedAndGoWhenLocationGoes()
    {
        using var t = new Temp();
        // A converter's raw profile as text: the type, the byte count (half the hex length), and
        // the hex itself.
        string Raw(string kind, string hex) => $"Raw profile type {kind}\0\n{kind}\n {hex.Length / 2}\n{hex}";
        (string Name, byte[] Data, string All, string Left)[] cases =
        [
            // Converter profiles: one with a GPS directory, one that cannot be read, one that has none.
            ("a.png", Png(Chunk("iTXt", "XML:com.adobe.xmp\0\0\0\0\0", Broken), Chunk("tEXt", Raw("exif", Convert.ToHexString(ExifBlock))),
                Chunk("tEXt", Raw("iptc", "zz")), Chunk("tEXt", Raw("exif", Convert.ToHexString(B("II*\0", L32(8), L16(1), Entry(315, 2, 4, "Ann\0"), L32(0)))))),
                "Gps,Other", "Other"),
            ("a.gif", B("GIF89a", 1, 0, 1, 0, 0, 0, 0, 0x21, 0xFF, 11, "XMP DataXMP", Broken, Magic, 0x3B), "Other", ""),
            ("a.webp", Riff(Vp8, Rc("XMP ", Broken), Rc("ICCP", B(new byte[128], Bin.B32(1), "desc", Bin.B32(144), Bin.B32(99)))), "Other,Colour", "Colour"),
            ("a.mp3", B(Id3(Frame("TIT2", 0, "Song"), B("TPE1", Bin.B32(500), 0, 0, "Ann")), Sound), "Other,Technical", "Technical"),
        ];
        foreach (var (name, data, all, left) in cases)
        {
            var src = t.File(name, data);
            // Unreadable blocks are listed as Other.
            Assert.Equal(all, Cats(Registry.Inspect(src)));
            Assert.Equal(left, Cats(Clean(src, Plan.For(Level.Location), "l")));
            // EditOnly removes nothing, so every category is still reported.
            Assert.Equal(all, Cats(Clean(src, Plan.For(Level.EditOnly), "e")));
        }
    }

    [Fact]
    public void DamagedFilesGiveAProblemAndNothingThrown()
    {
        using var t = new Temp();
        // The PNG signature, shared by the first two cases.
        byte[] sig = [137, 80, 78, 71, 13, 10, 26, 10];
        (string Name, byte[] Data, string Says)[] cases =
        [
            ("long.png", B(sig, Bin.B32(100), "IHDR", new byte[13]), "a chunk runs past its end"),
            ("noend.png", B(sig, Chunk("IHDR", new byte[13])), "does not end the way a PNG picture must"),
            ("big.webp", B("RIFF", L32(100), "WEBP", Vp8), "smaller than it says"),
            ("long.webp", Riff(B("VP8 ", L32(100), 0, 0)), "a chunk runs past its end"),
            ("empty.webp", Riff(Rc("XMP ", Packet)), "holds no picture"),
            ("cut.gif", B("GIF89a", 1, 0, 1, 0, 0, 0, 0, 0x21, 0xFE, 9, "hi"), "blocks do not follow one another"),
            ("odd.gif", B("GIF89a", 1, 0, 1, 0, 0, 0, 0, 0x99, 0x3B), "blocks do not follow one another"),
            ("nolast.flac", B("fLaC", Fb(0, new byte[34])), "ends before the sound begins"),
            ("cut.flac", B("fLaC", 0x80, 0, 1, 0, new byte[34]), "a block runs past its end"),
            ("bare.flac", B("fLaC", Fb(0x84, Vorbis("x")), Sound), "does not begin with a description of the sound"),
            ("cut.mp3", B(Id3(Frame("TIT2", 0, "Song"))[..20], Sound[..4]), "its tag runs past its end"),
            ("silent.mp3", Id3(Frame("TIT2", 0, "Song")), "holds no sound"),
            ("fake.png", B("hello"), "It is not really a PNG file"),
        ];
        foreach (var (name, data, says) in cases)
        {
            // Each damaged file is read without an exception, gives a problem containing the
            // expected wording, and is refused for cleaning.
            var r = Registry.Inspect(t.File(name, data));
            Assert.True(r.Problem?.Contains(says) == true, name + ": " + r.Problem);
            Assert.False(r.CanClean);
        }
    }
}
