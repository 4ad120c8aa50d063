using Veil.Core;

namespace Veil.Formats;

public static class Registry
{
    /// <summary>
    /// The file types Veil will look inside. Any other file is refused up
    /// front, before anything is read.
    /// </summary>
    public static bool Wanted(string path, bool music)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        // Audio extensions are answered before the switch, so music files are wanted only when
        // music is on.
        if (AudioExtensions.Contains(e)) return music;
        return e switch
        {
            ".jpg" or ".jpeg" or ".jpe" or ".jfif" or ".png" or ".webp" or ".heic" or ".heif"
            or ".hif" or ".avif" or ".tif" or ".tiff" or ".gif" or ".mp4" or ".mov" or ".m4v"
            or ".3gp" or ".3g2" or ".qt" or ".pdf" or ".docx" or ".docm" or ".dotx" or ".dotm"
            or ".xlsx" or ".xlsm" or ".xltx" or ".xltm" or ".pptx" or ".pptm" or ".ppsx" or ".ppsm"
            or ".potx" or ".potm" => true,
            _ => RawExtensions.Contains(e),
        };
    }

    private static readonly string[] RawExtensions =
    [
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".sr2", ".srf", ".orf",
        ".rw2", ".raw", ".pef", ".srw", ".3fr", ".fff", ".erf", ".kdc", ".dcr", ".mos",
        ".mrw", ".raf", ".iiq", ".rwl", ".x3f",
    ];
    private static readonly string[] AudioExtensions = [".mp3", ".m4a", ".m4b", ".flac", ".aac"];
    // Works out what kind of file this is, from its name and from what is
    // inside it. Null with a plain reason when it is not one Veil can clean.
    public static Handler? For(string path, out string why)
    {
        why = "";
        string e = Path.GetExtension(path).ToLowerInvariant();
        byte[] head;
        using (var fs = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // An empty file is refused before any buffer is made.
            if (fs.Length == 0) { why = "The file is empty."; return null; }
            // At most 4096 bytes are read. Every LooksLike check below sees only this prefix.
            head = new byte[Math.Min(fs.Length, 4096)];
            fs.ReadExactly(head);
        }

        var h = (ReadOnlySpan<byte>)head;
        // The checks run in order and the first match wins, so what the bytes say decides the kind
        // before the extension does.
        if (Jpeg.LooksLike(h)) return new Jpeg();
        if (Png.LooksLike(h)) return new Png();
        if (Gif.LooksLike(h)) return new Gif();
        if (Webp.LooksLike(h)) return new Webp();

        if (Flac.LooksLike(h)) return new Flac();

        // Fujifilm RAF is its own container, not TIFF: "FUJIFILMCCD-RAW" at
        // offset 0.
        if (Bin.StartsWith(h, 0, "FUJIFILMCCD-RAW"))
            return new Raw("RAW (Fujifilm RAF)");

        // The RAF check must stay ahead of this one, since RAF is not TIFF.
        if (Tiff.LooksLike(h))
        {
            // A real .tif is one that says it is, and must get TIFF back.
            bool tif = e is ".tif" or ".tiff";
            if (tif) return new TiffFile();

            // DNG, CR2, NEF, ARW and every other TIFF-based raw.
            // The extension is what it is called on the user's own screen.
            string n = e.Length > 1 ? e[1..].ToUpperInvariant() : "TIFF-based";
            // ".nef" gives "RAW (NEF)", and a TIFF-based file with no extension gives "RAW
            // (TIFF-based)".
            return new Raw($"RAW ({n})");
        }

        // HEIC, AVIF and the MP4/MOV family all open with an "ftyp" box, and
        // have to be told apart by what it says.
        if (h.Length >= 12 && Bin.StartsWith(h, 4, "ftyp"))
        {
            // The length check on the line above keeps this four-byte brand slice inside h.
            string brand = Bin.Ascii(h.Slice(8, 4));
            // This is tested before Heif.LooksLike, so this brand is never handed to Heif.
            if (brand == "crx ") return new Raw("RAW (Canon CR3)");
            if (Heif.LooksLike(h))
                return new Heif(brand is "avif" or "avis" ? "AVIF" : "HEIC");
            if (brand is "M4A " or "M4B " || e is ".m4a" or ".m4b")
                return new Mp4("M4A", true);
            bool mov = brand == "qt  " || e is ".mov" or ".qt";
            return new Mp4(mov ? "MOV" : "MP4", false);
        }
        // Without "ftyp" at offset 4, an MP4-family file is taken only when its extension agrees.
        // Of these extensions, only .m4a is treated as music.
        if (Mp4.LooksLike(h) && e is ".mov" or ".qt" or ".mp4" or ".m4v" or ".m4a" or ".3gp")
            return new Mp4(e == ".m4a" ? "M4A" : e is ".mov" or ".qt" ? "MOV" : "MP4", e == ".m4a");
        if (Pdf.LooksLike(h)) return new Pdf();
        if (Office.LooksLike(h))
        {
            string? what = e switch
            {
                ".docx" or ".docm" or ".dotx" or ".dotm" => "Word document",
                ".xlsx" or ".xlsm" or ".xltx" or ".xltm" => "Excel workbook",
                ".pptx" or ".pptm" or ".ppsx" or ".ppsm" or ".potx" or ".potm" => "PowerPoint presentation",
                _ => null,
            };
            if (what != null) return new Office(what);
            why = "It is a zip file, not one of the kinds of document Veil reads.";
            return null;
        }
        if (h.Length >= 8 && h[0] == 0xD0 && h[1] == 0xCF && h[2] == 0x11 && h[3] == 0xE0)
        {
            why = "It is in the old Office format (.doc, .xls, .ppt) or is password-protected. "
                + "Save it as .docx, .xlsx or .pptx without a password and clean that.";
            return null;
        }
        // Music has to go to the music handler.
        if (e == ".mp3" && Mp3.LooksLike(h)) return new Mp3();

        // Whatever its name, a file that opens with an ID3 tag is music.
        if (Mp3.LooksLike(h) && Bin.StartsWith(h, 0, "ID3")) return new Mp3();

        // Only these common extensions get the name-mismatch message. Each starts with a dot, so
        // e[1..] is never empty.
        if (e is ".jpg" or ".mp4" or ".mp3" or ".png" or ".gif" or ".tif" or ".mov" or ".pdf"
            or ".m4a" or ".jpeg" or ".webp" or ".heic" or ".tiff" or ".docx" or ".xlsx" or ".pptx"
            or ".flac")
            why = $"It is not really a {e[1..].ToUpperInvariant()} file: what is inside does not match the name.";
        else
            why = "It is not a kind of file Veil reads.";
        return null;
    }

    public static Report Inspect(string path, bool compareThumbnail = true)
        => Inspect(path, out _, compareThumbnail);

    public static Report Inspect(string path, out Handler? handler, bool compareThumbnail = true)
    {
        var r = new Report { Path = path };
        handler = null;
        // EndOfStreamException is an IOException. The IOException handler excludes it, so it gets
        // the damaged-file message instead.
        try
        {
            r.Size = new FileInfo(path).Length;
            handler = For(path, out string why);
            if (handler == null)
            {
                r.Problem = why;
                r.CanClean = false;
                return r;
            }
            r.Format = handler.Format;
            r.Kind = handler.Kind;
            handler.Read(path, r);
            // ??= keeps any view-only reason that Read set itself.
            r.ViewOnly ??= handler.ViewOnly;
            r.CanClean = r.ViewOnly == null;
            // CanEdit is never true unless CanClean is.
            r.CanEdit = r.CanClean && handler.CanEdit;
            // The thumbnail is compared only for photos that carried one.
            if (compareThumbnail && r.Thumbnail != null && r.Kind == FileKind.Photo)
                r.ThumbDiffers = Preview.Differs(path, r.Thumbnail);
        }
        catch (VeilException ex) { Fail(r, ex.Message); }
        catch (FileNotFoundException) { Fail(r, "The file is no longer there."); }
        catch (DirectoryNotFoundException) { Fail(r, "The file is no longer there."); }
        catch (UnauthorizedAccessException) { Fail(r, "Windows does not allow Veil to read this file."); }
        catch (IOException ex) when (ex is not EndOfStreamException) { Fail(r, "The file could not be read: " + ex.Message); }
        catch (Exception ex) when (ex is EndOfStreamException or ArgumentException
            or IndexOutOfRangeException or OverflowException or InvalidDataException
            or FormatException or InvalidCastException or NotSupportedException)
        {
            // A box that lies about its length is the usual way these surface;
            // Veil must never go down because of somebody else's file.
            Fail(r, "The file is damaged or cut short, so Veil cannot read it.");
        }
        return r;
    }

    // A file Veil cannot read must still be refusable: a report that is not
    // cleanable and cannot be edited is exactly that.
    private static void Fail(Report r, string why)
    {
        r.Problem = why;
        r.CanClean = r.CanEdit = false;
        // Anything read before the failure is dropped, so a failed report shows no partial
        // findings.
        r.Fields.Clear();
        r.Notes.Clear();
        r.Thumbnail = null;
    }
}
