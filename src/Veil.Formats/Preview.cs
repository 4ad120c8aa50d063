/*
 * Decides whether a file's embedded thumbnail depicts something other than the full picture. Both
 * images are decoded 96 pixels wide and turned to 8-bit gray, and near-black bars are trimmed from
 * the thumbnail's edges. Each is then averaged into a 24 by 24 grid and compared cell by cell. The
 * result is null when a decode fails or an image is too small, true when the shapes disagree or
 * the mean cell difference is too large, and false otherwise.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Veil.Formats;

/// <summary>
/// Tells whether a file's embedded thumbnail shows a different picture from
/// the file itself. Decoding is done by Windows, through WIC.
/// </summary>
public static class Preview
{
    /// <summary>
    /// Cells per grid side; an image under 24 pixels wide or high gives null.
    /// </summary>
    private const int Side = 24;

    private static BitmapSource? Load(Stream s, int width)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // OnLoad decodes the whole stream inside EndInit, so the caller's stream can be
            // disposed afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is fixed, so height follows the picture's shape and the aspect ratios
            // compared later stay meaningful.
            img.DecodePixelWidth = width;
            img.StreamSource = s;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException
            or InvalidOperationException or COMException or OverflowException or FileFormatException)
        {
            if (Environment.GetEnvironmentVariable("VEIL_TRACE") != null) Console.WriteLine("Preview: " + ex);
            return null;
        }
    }

    private static byte[] Gray(BitmapSource b, out int w, out int h)
    {
        var g = new FormatConvertedBitmap(b, PixelFormats.Gray8, null, 0);
        w = g.PixelWidth; h = g.PixelHeight;
        // Gray8 is one byte per pixel, so the stride is just the width.
        var px = new byte[w * h];
        g.CopyPixels(px, w, 0);
        return px;
    }

    private static double[] Grid(byte[] px, int stride, int x0, int y0, int w, int h)
    {
        var v = new double[Side * Side];
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                // With w = 96 each cell spans 4 pixels: cell 0 covers x 0 to 3 and cell 1 covers x
                // 4 to 7.
                int x1 = x0 + x * w / Side, x2 = Math.Max(x1 + 1, x0 + (x + 1) * w / Side);
                int y1 = y0 + y * h / Side, y2 = Math.Max(y1 + 1, y0 + (y + 1) * h / Side);
                double s = 0;
                for (int j = y1; j < y2; j++) for (int i = x1; i < x2; i++) s += px[j * stride + i];
                v[y * Side + x] = s / ((x2 - x1) * (y2 - y1));
            }
        return v;
    }

    public static bool? Differs(string path, byte[] thumbnail)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Differs(fs, thumbnail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static bool? Differs(Stream picture, byte[] thumbnail)
    {
        var full = Load(picture, 96);
        var small = Load(new MemoryStream(thumbnail), 96);
        if (full == null || small == null) return null;
        var b = Gray(full, out int w, out int h);
        var t = Gray(small, out int tw, out int th);

        // Thumbnails can have black bars around the picture; they are trimmed
        // before comparing.
        bool DarkRow(int y)
        {
            long s = 0;
            for (int x = 0; x < tw; x++) s += t[y * tw + x];
            // A row is dark when its mean gray is below 14.
            return s < 14 * tw;
        }
        bool DarkColumn(int x)
        {
            long s = 0;
            for (int y = 0; y < th; y++) s += t[y * tw + x];
            return s < 14 * th;
        }
        if (w < Side || h < Side || tw < Side || th < Side) return null;
        // Trimming stops at a third of the thumbnail from each edge.
        int top = 0, bottom = th, left = 0, right = tw;
        while (top < th / 3 && DarkRow(top)) top++;
        while (bottom > th * 2 / 3 && DarkRow(bottom - 1)) bottom--;
        while (left < tw / 3 && DarkColumn(left)) left++;
        while (right > tw * 2 / 3 && DarkColumn(right - 1)) right--;
        double full_ar = (double)w / h;
        double picture_ar = (double)(right - left) / (bottom - top);
        double thumb_ar = (double)tw / th;
        // Full 96×72 (1.33) against a trimmed 96×54 (1.78) deviates by 25%, over 12%, so the
        // untrimmed shape is tried next.
        if (Math.Abs(full_ar / picture_ar - 1) > .12)
        {
            if (Math.Abs(full_ar / thumb_ar - 1) > .12) return true;
            // The untrimmed thumbnail matches, so the trim is undone and the whole thumbnail is
            // compared.
            top = left = 0; bottom = th; right = tw;
        }
        var fg = Grid(b, w, 0, 0, w, h);
        var tg = Grid(t, tw, left, top, right - left, bottom - top);
        double d = 0;
        for (int i = 0; i < fg.Length; i++) d += Math.Abs(fg[i] - tg[i]);
        // A mean gap above 24 gray levels per cell counts as a different picture.
        return d / fg.Length > 24;
    }
}
