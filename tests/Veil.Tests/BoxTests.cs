using System.Text;

namespace Veil.Tests;

public class BoxTests
{
    /// <summary>
    /// A box of the given type, whose body is all the parts joined in order.
    /// </summary>
    static byte[] B(string type, params byte[][] parts) => Boxes.Make(type, [.. parts.SelectMany(p => p)]);
    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);
    static byte[] N32(int v) => Bin.B32((uint)v);
    /// <summary>
    /// Four zero bytes: a version and flags of zero for a full box.
    /// </summary>
    static readonly byte[] Full = [0, 0, 0, 0];

    // QuickTime's text in user data, and an item whose value is UTF-8 text.
    static byte[] Q(string type, string text) => B(type, [0, (byte)U(text).Length, 0x15, 0xC7], U(text));
    /// <summary>
    /// The four bytes before the eight zero bytes mark the value type as 1, UTF-8 text, followed by
    /// four zero locale bytes.
    /// </summary>
    static byte[] I(string type, string text) => B(type, B("data", [0, 0, 0, 1, 0, 0, 0, 0], U(text)));
    /// <summary>
    /// The size is 4 for the size field, plus 4 for "mdta", plus 20 for "com.apple.quicktime.",
    /// plus the key. For example, "software" gives 36, assuming ASCII keys.
    /// </summary>
    static byte[] K(string key) => [.. N32(28 + key.Length), .. U("mdtacom.apple.quicktime." + key)];

    static byte[] Packet(string props) => U(
        "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
        "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description " +
        "xmlns:photoshop=\"http://ns.adobe.com/photoshop/1.0/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" " +
        $"xmlns:exif=\"http://ns.adobe.com/exif/1.0/\" {props}/></rdf:RDF></x:xmpmeta>{new string(' ', 200)}<?xpacket end=\"w\"?>");

    static byte[] Movie(string brand) =>
    [
        .. brand.Length == 0 ? [] : B("ftyp", U(brand), Full, U("isom")),
        .. B("moov",
            B("mvhd", Full, N32(-0x2B00_0000), N32(-0x2A00_0000), new byte[8]),
            B("udta",
                Q("©xyz", "+48.8584+002.2945/"), Q("©day", "2024-05-01"), Q("©mak", "Apple"),
                Q("©mod", "iPhone 15"), Q("©too", "Lavf60"),
                B("meta", Full, B("hdlr", Full, Full, U("mdirappl"), new byte[9]),
                    B("ilst", I("©ART", "Ann Smith"), I("©nam", "A walk")))),
            B("meta", B("hdlr", Full, Full, U("mdta"), new byte[13]),
                B("keys", Full, N32(2), K("location.ISO6709"), K("software")),
                B("ilst", I("\0\0\0\x01", "+48.8584+002.2945+035.000/"), I("\0\0\0\x02", "17.4")))),
        .. B("uuid", Boxes.XmpUuid, Packet("photoshop:City=\"Paris\" xmp:CreatorTool=\"Veil\" xmp:CreateDate=\"2024-05-01\"")),
        .. B("mdat", U("the sound and the pictures")),
    ];

    /// <summary>
    /// An empty brand leaves out ftyp altogether, and the file is still read as MOV.
    /// </summary>
    [Theory]
    [InlineData("isom", "a.mp4", "MP4", FileKind.Video)]
    [InlineData("M4A ", "a.m4a", "M4A", FileKind.Audio)]
    [InlineData("", "a.mov", "MOV", FileKind.Video)]
    public void Movie_IsInspected_AndCleanedInPlace(string brand, string name, string format, FileKind kind)
    {
        using var t = new Temp();
        var src = t.File(name, Movie(brand));
        var r = Registry.Inspect(src);

        Assert.Null(r.Problem);
        Assert.Equal((format, kind), (r.Format, r.Kind));
        Assert.Equal(48.8584, r.Lat!.Value, 4);
        foreach (var c in new[] { Cat.Gps, Cat.Place, Cat.Device, Cat.Software, Cat.Author, Cat.DateTaken, Cat.DateOther, Cat.Technical })
            Assert.True(r.Has(c), c.ToString());

        foreach (var level in new[] { Level.Location, Level.Personal })
        {
            var plan = Plan.For(level);
            var dst = Path.Combine(t.Dir, level + name);
            Registry.For(src, out _)!.Clean(src, dst, plan);
            var after = Registry.Inspect(dst);

            Assert.Null(after.Problem);
            Assert.Empty(after.Hit(plan));
            Assert.True(after.Has(Cat.DateTaken) && after.Has(Cat.Technical));
            Assert.Equal(level == Level.Location, after.Has(Cat.Device) && after.Has(Cat.Author));
            // Nothing moved: the same length, and the media at the end as it was.
            var (a, b) = (File.ReadAllBytes(src), File.ReadAllBytes(dst));
            Assert.Equal(a.Length, b.Length);
            // The last 34 bytes are the whole mdat box: an 8-byte header plus 26 bytes of text.
            Assert.True(a.AsSpan(a.Length - 34).SequenceEqual(b.AsSpan(b.Length - 34)));
        }
    }

    [Fact]
    public void BoxRunningPastItsParent_IsAProblem()
    {
        using var t = new Temp();
        var movie = Movie("isom");
        // ftyp takes 20 bytes and the moov header 8 more, so byte 28 is the top byte of mvhd's
        // size.
        movie[28] = 0x7F;  // mvhd, the first block in moov, now says it is far longer than moov

        var r = Registry.Inspect(t.File("a.mp4", movie));

        Assert.NotNull(r.Problem);
        Assert.Empty(r.Fields);
    }

    // A little-endian TIFF block: the maker in IFD0, a latitude in the GPS IFD.
    static readonly byte[] Tiff =
    [
        .. "II*\0"u8, 8, 0, 0, 0,
        2, 0, 0x0F, 0x01, 2, 0, 4, 0, 0, 0, .. "Cam\0"u8, 0x25, 0x88, 4, 0, 1, 0, 0, 0, 38, 0, 0, 0, 0, 0, 0, 0,
        2, 0, 1, 0, 2, 0, 2, 0, 0, 0, .. "N\0\0\0"u8, 2, 0, 5, 0, 3, 0, 0, 0, 68, 0, 0, 0, 0, 0, 0, 0,
        48, 0, 0, 0, 1, 0, 0, 0, 51, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0,
    ];

    static byte[] Heic()
    {
        // The first four bytes of the Exif item give 6, the length of "Exif\0\0", as the offset to
        // the TIFF header.
        byte[] exif = [0, 0, 0, 6, .. "Exif\0\0"u8, .. Tiff], xmp = Packet("exif:GPSLatitude=\"48,51N\" xmp:CreatorTool=\"Veil\"");
        byte[] ftyp = B("ftyp", U("heic"), Full, U("mif1heic"));
        byte[] Meta(int at) => B("meta", Full, B("hdlr", Full, Full, U("pict"), new byte[13]),
            B("iinf", Full, [0, 2], B("infe", [2, 0, 0, 0, 0, 1, 0, 0], U("Exif\0")),
                B("infe", [2, 0, 0, 0, 0, 2, 0, 0], U("mime\0application/rdf+xml\0"))),
            B("iloc", Full, [0x44, 0, 0, 2], [0, 1, 0, 0, 0, 1], N32(at), N32(exif.Length),
                [0, 2, 0, 0, 0, 1], N32(at + exif.Length), N32(xmp.Length)),
            B("iprp", B("ipco", B("colr", U("prof"), new byte[40]))));
        // Meta(0) is built only to learn its length, which does not depend on the offset. The
        // extra 8 skips the mdat header, so the iloc offsets land on the Exif and XMP items.
        return [.. ftyp, .. Meta(ftyp.Length + Meta(0).Length + 8), .. B("mdat", exif, xmp)];
    }

    [Fact]
    public void Heic_ExifAndXmpItems_AreCleanedInPlace()
    {
        using var t = new Temp();
        var src = t.File("a.heic", Heic());
        var r = Registry.Inspect(src);

        Assert.Null(r.Problem);
        Assert.Equal(("HEIC", FileKind.Photo), (r.Format, r.Kind));
        Assert.True(r.Has(Cat.Gps) && r.Has(Cat.Device) && r.Has(Cat.Software) && r.Has(Cat.Colour));

        foreach (var level in new[] { Level.Location, Level.Personal })
        {
            var plan = Plan.For(level);
            var dst = Path.Combine(t.Dir, level + ".heic");
            Registry.For(src, out _)!.Clean(src, dst, plan);
            var after = Registry.Inspect(dst);

            Assert.Null(after.Problem);
            Assert.Empty(after.Hit(plan));
            Assert.True(after.Has(Cat.Colour));
            Assert.Equal(level == Level.Location, after.Has(Cat.Device) && after.Has(Cat.Software));
            Assert.Equal(new FileInfo(src).Length, new FileInfo(dst).Length);
        }
    }
}
