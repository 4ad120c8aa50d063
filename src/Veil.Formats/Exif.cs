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
            // The stream is not writable, so describing the block can never change the caller's
            // array.
            Tiff.Parse(new MemoryStream(tiff, false), 0, tiff.Length).Describe(r, source);
            }
        catch (Core.VeilException) { r.Add(Core.Cat.Other, Unreadable, Core.Fmt.Size(tiff.Length) + ": it is damaged, so Veil cannot say what is in it. It is removed whole at every level, in case it holds a location.", source); }
        catch (EndOfStreamException) { r.Add(Core.Cat.Other, Unreadable, Core.Fmt.Size(tiff.Length) + ": it is damaged, so Veil cannot say what is in it. It is removed whole at every level, in case it holds a location.", source); }
        }

    /// <summary>Which way up, for anything that renders the picture. 1 means already right; 0 that the block cannot be read.</summary>
    public static int Orientation(byte[] tiff)
        {
        // A parse that throws maps to 0, which no valid orientation uses, so callers can tell
        // unreadable from "already right".
        try { return Tiff.Parse(new MemoryStream(tiff, false), 0, tiff.Length).Orientation; }
        catch (Core.VeilException) { return 0; }
        catch (EndOfStreamException) { return 0; }
        }

    /// <summary>
    /// The block with what the plan removes taken out and its edits written in: the same array when
    /// nothing changes, null when nothing is left. A block too damaged to read goes when the plan
    /// removes anything that could be hiding in it, and stays as it is otherwise.
    /// </summary>
    public static byte[]? Clean(byte[]? tiff, Core.Plan plan)
        {
        // An edit set holding nothing counts as no edits.
        var edits = plan.Edits is { Any: true } e ? e : null;
        // No block and nothing to write into one: there is still nothing.
        if (tiff == null && edits == null) return null;
        var ms = new MemoryStream();
        // With no block but edits to make, an empty block is started so the edits have somewhere
        // to go.
        ms.Write(tiff ?? Blank());
        Tiff t;
        try { t = Tiff.Parse(ms, 0, ms.Length, false, true); }
        catch (Exception ex) when (ex is Core.VeilException or EndOfStreamException)
            { return plan.Removes(Core.Cat.Other) || plan.Removes(Core.Cat.Gps) ? null : tiff; }
        t.Strip(plan);
        if (edits != null) t.Apply(edits);
        // The same reference comes back, and callers compare by reference to tell that nothing
        // changed.
        if (!t.Changed) return tiff;
        if (t.Empty) return null;
        // When Rebuild gives null, the stream's bytes as Strip and Apply left them are the result.
        return t.Rebuild() ?? ms.ToArray();
        }

    /// <summary>A valid EXIF block holding nothing.</summary>
    private static byte[] Blank() => [0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 0, 0, 0, 0, 0, 0];
    }
