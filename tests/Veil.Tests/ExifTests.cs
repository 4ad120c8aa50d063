using System.Text;

namespace Veil.Tests;

public class ExifTests
{
    /// <summary>A TIFF entry: its tag, its type and its value as little-endian bytes; Dir, when set, makes it point at that directory.</summary>
    record E(ushort Tag, ushort Type, byte[] V, int Dir = 0);

    static E A(ushort tag, string s) => new(tag, 2, [.. Encoding.ASCII.GetBytes(s), 0]);
    static E L(ushort tag, uint v) => new(tag, 4, BitConverter.GetBytes(v));
    static E R(ushort tag, params uint[] v) => new(tag, 5, v.SelectMany(BitConverter.GetBytes).ToArray());
    static E P(ushort tag, int dir) => new(tag, 4, [], dir);

    /// <summary>A little-endian TIFF of the directories in order, the first chained to directory
    /// <paramref name="next"/> (0: none). A LONG longer than 4 bytes is stored after the directories and pointed at.</summary>
    static byte[] Tif(int next, params E[][] dirs)
    {
        var pos = new int[dirs.Length];
        int p = 8;
        for (int i = 0; i < dirs.Length; i++) { pos[i] = p; p += 6 + 12 * dirs[i].Length; }
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var data = new MemoryStream();
        w.Write("II*\0"u8); w.Write(8);
        for (int i = 0; i < dirs.Length; i++)
        {
            w.Write((ushort)dirs[i].Length);
            foreach (var e in dirs[i])
            {
                bool ptr = e.Type == 4 && e.V.Length != 4;
                var v = e.Dir > 0 ? BitConverter.GetBytes(pos[e.Dir]) : e.V;
                w.Write(e.Tag); w.Write(e.Type);
                w.Write(ptr ? 1 : v.Length / (e.Type switch { 3 => 2, 4 => 4, 5 => 8, _ => 1 }));
                if (v.Length <= 4) w.Write([.. v, .. new byte[4 - v.Length]]);
                else { w.Write(p + (int)data.Length); data.Write(v); if (data.Length % 2 == 1) data.WriteByte(0); }
            }
            w.Write(i == 0 && next > 0 ? pos[next] : 0);
        }
        w.Write(data.ToArray());
        return ms.ToArray();
    }

    static byte[] Seg(byte marker, string head, byte[] body)
    {
        byte[] b = [.. Encoding.Latin1.GetBytes(head), .. body];
        return [0xFF, marker, (byte)((b.Length + 2) >> 8), (byte)(b.Length + 2), .. b];
    }

    static readonly byte[] Scan = [0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0, 1, 2, 3, 0xFF, 0xD9];
    static byte[] Jpg(params byte[][] segs) => [0xFF, 0xD8, .. segs.SelectMany(s => s), .. Scan];
    static byte[] App1(byte[] tiff) => Seg(0xE1, "Exif\0\0", tiff);

    static readonly byte[] Thumb = Jpg();
    static E[] Gps(uint deg) => [new(0, 1, [2, 3, 0, 0]), A(1, "N"), R(2, deg, 1, 30, 1, 0, 1), A(3, "E"), R(4, 2, 1, 0, 1, 0, 1)];

    /// <summary>A camera's EXIF: make, artist, copyright, orientation; the date and exposure; a position; a preview.</summary>
    static byte[] CameraExif(uint deg = 48) => Tif(3,
        [A(271, "Acme"), A(315, "Ann"), A(33432, "(c) Ann"), new(274, 3, [6, 0]), P(34665, 1), P(34853, 2)],
        [A(36867, "2020:01:02 03:04:05"), R(33434, 1, 100)],
        Gps(deg),
        [new(259, 3, [6, 0]), new(513, 4, Thumb), L(514, (uint)Thumb.Length)]);

    [Fact]
    public void JpegAtLevels()
    {
        using var t = new Temp();
        var src = t.File("a.jpg", Jpg(App1(CameraExif())));
        foreach (var level in new[] { Level.Location, Level.Personal, Level.Everything })
        {
            var plan = Plan.For(level);
            var before = Registry.Inspect(src);
            var dst = Path.Combine(t.Dir, $"{level}.jpg");
            Registry.For(src, out _)!.Clean(src, dst, plan);
            var after = Registry.Inspect(dst);
            Assert.Null(after.Problem);
            Assert.NotEmpty(before.Hit(plan));
            Assert.Empty(after.Hit(plan));
        }
    }
}
