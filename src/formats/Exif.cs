using System.IO;

namespace Veil.Formats;

/// <summary>
/// EXIF inside an image - that is, its TIFF block on its own, which is what JPEG,
/// PNG, WebP and the camera RAW files each carry.
/// </summary>
public static class Exif
    {
    private const string Unreadable = "EXIF block that cannot be read";

    /// <summary>
    /// What is in a picture, for the people without it: the lens, the ISO, where it
    /// was taken. Read-only.
    /// </summary>
    public static void Read(byte[] tiff, Core.Report r, string source = "EXIF")
        {
        // Reading happens before there is anything wrong to reject, so a picture that
        // cannot be read still has to be handled: reporting nothing, or failing, would
        // both be worse than saying so.
        try
            {
            Tiff.Parse(new MemoryStream(tiff, false), 0, tiff.Length).Describe(r, source);
            }
        catch (Core.VeilException) { r.Add(Core.Cat.Other, Unreadable, Core.Fmt.Size(tiff.Length) + ": it is damaged, so Veil cannot say what is in it. It is removed whole at every level, in case it holds a location.", source); }
        catch (EndOfStreamException) { r.Add(Core.Cat.Other, Unreadable, Core.Fmt.Size(tiff.Length) + ": it is damaged, so Veil cannot say what is in it. It is removed whole at every level, in case it holds a location.", source); }
        }

    /// <summary>Which way up, for anything that renders the picture. 1 means already right; 0 that the block cannot be read.</summary>
    public static int Orientation(byte[] tiff)
        {
        try { return Tiff.Parse(new MemoryStream(tiff, false), 0, tiff.Length).Orientation; }
        catch (Core.VeilException) { return 0; }
        catch (EndOfStreamException) { return 0; }
        }

    /// <summary>A valid EXIF block holding nothing.</summary>
    public static byte[]? Clean(byte[]? tiff, Core.Plan plan) => throw new NotImplementedException(); // TEMPORARY placeholder

    private static byte[] Blank() => [0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 0, 0, 0, 0, 0, 0];
    }
