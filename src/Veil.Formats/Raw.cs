using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// A camera's raw files. The maker's notes here are the most private metadata a photograph can
/// carry - lens serial number, unique image id, firmware, often GPS - and several of the formats
/// cannot even be cleaned without risking what the camera will not let you regenerate. So:
/// look at what is in them, say what is in them, and refuse to hand out a file Veil has made.
/// The exports these come from (TIFF, JPEG) carry the same metadata and ARE cleaned.
/// </summary>
public sealed class Raw(string format) : Handler
{
    public override string Format => format; public override FileKind Kind => FileKind.Raw;
    public override string? ViewOnly => "Camera RAW files can be looked at but not cleaned: Veil will not risk rewriting a camera maker's private format. Export a JPEG or TIFF from it and clean that; exports carry the same hidden details.";

    // CR3 is an ISOBMFF with the metadata inside CMT-boxes in a uuid box; the TIFF-based ones are
    // plain TIFF.
    public override void Read(string path, Report r)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        // head holds at most 128 bytes and fewer for a shorter file, so every check below also
        // tests its length.
        byte[] head = new byte[(int)Math.Min(fs.Length, 128)]; fs.ReadExactly(head);
        if (Tiff.LooksLike(head)) { Tiff.Parse(fs, 0, fs.Length, true, false).Describe(r, "RAW"); return; }
        if (Bin.StartsWith(head, 0, "FUJIFILMCCD-RAW") && head.Length >= 92)
        {
            // A fixed header around an ordinary JPEG: hand that on to Jpeg, EXIF and all.
            long jo = Bin.U32(head, 84, true), jl = Bin.U32(head, 88, true);
            // The 92-byte check above keeps the two fields at 84 and 88 inside head. The 128 << 20
            // cap (134,217,728 bytes) limits the buffer and keeps the (int) cast in range.
            if (jo + jl > fs.Length || jl > 128 << 20) throw Boxes.Short();
            new Jpeg().Read(Bin.Read(fs, jo, (int)jl), r);
            return;
        }
        if (Bin.StartsWith(head, 4, "ftyp"))
        {
            var all = Boxes.Children(fs, 0, fs.Length, true);
            var moov = all.Find(b => b.Type == "moov") ?? throw new VeilException("The raw file has no table of contents Veil can read.");
            foreach (var uuid in Boxes.Children(fs, moov.DataStart, moov.End, false).Where(b => b.Type == "uuid" && b.DataLength > 16))
            {
                var id = Bin.Read(fs, uuid.DataStart, 16);
                // Only the uuid box whose first 16 bytes match Cr3Uuid holds the CMT boxes; any
                // other is skipped.
                if (!id.AsSpan().SequenceEqual(Cr3Uuid)) continue;
                foreach (var b in Boxes.Children(fs, uuid.DataStart + 16, uuid.End, false))
                {
                    IfdKind? kind = b.Type switch { "CMT1" => IfdKind.Main, "CMT2" => IfdKind.Exif, "CMT4" => IfdKind.Gps, _ => null };
                    // The maker note is reported by size only and is never parsed.
                    if (b.Type == "CMT3") r.Add(Cat.Maker, "Maker note", Fmt.Size(b.DataLength), "RAW", "CMT3", false);
                    // A block that fails to parse is listed by name and size, and the rest of the
                    // file is still read.
                    if (kind is { } k) try { Tiff.Parse(fs, b.DataStart, b.DataLength, false, false, k).Describe(r, "RAW"); }
                        catch (VeilException) { r.Add(Cat.Other, "Metadata block that cannot be read", Fmt.Size(b.DataLength), "RAW", b.Type, false); }
                }
            }
            return;
        }
        throw new VeilException("This raw format is not one Veil can read.");
    }

    /// <summary>
    /// A raw file is never cleaned; this always throws, with the same text as ViewOnly.
    /// </summary>
    public override void Clean(string source, string target, Plan plan) => throw new VeilException(ViewOnly!);
    static readonly byte[] Cr3Uuid = Convert.FromHexString("85C0B687820F11E08111F4CE462B6A48");
}
