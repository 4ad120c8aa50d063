/*
 * Reports a TIFF's metadata by parsing the whole file, and cleans by copying the source to the
 * target, reopening that copy read-write, stripping what the plan removes and then applying any
 * edits.
 */
using Veil.Core;

namespace Veil.Formats;

public sealed class TiffFile : Handler
{
    public override string Format => "TIFF";
    public override FileKind Kind => FileKind.Photo;
    public override bool CanEdit => true;
    public override void Read(string path, Report r) { using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16); Tiff.Parse(fs, 0, fs.Length, true, false).Describe(r, "TIFF"); }

    public override void Clean(string source, string target, Plan plan)
    {
        File.Copy(source, target, true);
        // File.Copy carries over a read-only attribute, which would make the read-write open below
        // fail.
        File.SetAttributes(target, FileAttributes.Normal);
        using var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        var t = Tiff.Parse(fs, 0, fs.Length, true, true);
        t.Strip(plan);
        if (plan.Edits is { Any: true } e) t.Apply(e);
    }
}
