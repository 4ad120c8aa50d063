/*
 * Builds small GIFs in a temporary folder and drives Cleaner.Run and its helpers end to end. The
 * tests check where cleaned copies land, how name clashes, file dates and files with nothing to
 * remove are handled, and how Cleaner.Neutral and Cleaner.Expand name and gather files. Gif is the
 * only input; its optional comment extension is the one field the Personal plan removes, so
 * Removed counts and Has(Cat.Comment) show whether cleaning happened. Each test works inside a
 * Temp folder held by a using declaration.
 */
namespace Veil.Tests;

public class CleanerTests
{
    /// <summary>A one-pixel GIF, with a comment when one is given.</summary>
    public static byte[] Gif(string? comment = "taken at home")
    {
        // Header, then a 1 by 1 logical screen with no colour table: width and height are
        // little-endian 1s, and the flag, background and aspect bytes are 0.
        var b = new List<byte>("GIF89a"u8.ToArray()) { 1, 0, 1, 0, 0, 0, 0 };
        // The comment goes in a single sub-block, so its length byte is comment.Length and only
        // comments of up to 255 characters fit; the trailing 0 ends the extension.
        if (comment != null) { b.AddRange([0x21, 0xFE, (byte)comment.Length]); b.AddRange(System.Text.Encoding.ASCII.GetBytes(comment)); b.Add(0); }
        // Image descriptor at 0,0 sized 1 by 1, then the image data and the 0x3B trailer that ends
        // the file.
        b.AddRange([0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4C, 0x01, 0, 0x3B]);
        return [.. b];
    }

    /// <summary>
    /// Inspects every path, pairs its report with the handler Inspect hands back through out, and
    /// cleans them all with the Personal plan and the given options.
    /// </summary>
    static BatchReport Run(Options o, params string[] paths) => Cleaner.Run(
        paths.Select(p => (Registry.Inspect(p, out var h), h!)).ToList(), Plan.For(Level.Personal), o);

    /// <summary>Where the Recycle Bin stand-in puts what it is given.</summary>
    static string Trash => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local/share"), "Trash", "files");

    [Fact]
    public void CleansBesideToAFolderAndInPlace()
    {
        using var t = new Temp();
        var a = t.File("a.gif", Gif());
        // Default options write beside the source, into a Veil folder next to it, and leave the
        // source unchanged.
        var beside = Run(new Options(), a).Results.Single();
        Assert.Equal(Outcome.Cleaned, beside.Outcome);
        Assert.Equal(Path.Combine(t.Dir, "Veil", "a.gif"), beside.Output);
        Assert.Equal(1, beside.Removed);
        Assert.Empty(beside.Remaining);
        Assert.False(Registry.Inspect(beside.Output!).Has(Cat.Comment));
        Assert.True(Registry.Inspect(a).Has(Cat.Comment));

        var folder = Path.Combine(t.Dir, "out");
        Assert.Equal(Path.Combine(folder, "a.gif"), Run(new Options { Where = Dest.Folder, Folder = folder }, a).Results.Single().Output);

        // A fresh name on each run means the copy found in the trash cannot be one left there by
        // an earlier run.
        var name = Guid.NewGuid().ToString("N") + ".gif";
        var b = t.File(name, Gif());
        var inPlace = Run(new Options { Where = Dest.InPlace }, b).Results.Single();
        Assert.Equal(b, inPlace.Output);
        Assert.False(Registry.Inspect(b).Has(Cat.Comment));
        // In place, the original is moved to the trash with its bytes intact, and the cleaned file
        // takes over its path.
        Assert.Equal(Gif(), File.ReadAllBytes(Path.Combine(Trash, name)));
    }

    [Fact]
    public void ANameAlreadyThereGetsANumberIsReplacedOrSkipped()
    {
        using var t = new Temp();
        var a = t.File("a.gif", Gif());
        // Occupies the default output name, so every run below meets a clash.
        var old = t.File("Veil/a.gif", [1, 2, 3]);
        var o = new Options { Exists = ExistsKind.AddNumber };
        // AddNumber starts at 2, so a.gif becomes a (2).gif.
        Assert.Equal(Path.Combine(t.Dir, "Veil", "a (2).gif"), Run(o, a).Results.Single().Output);

        var skipped = Run(new Options { Exists = ExistsKind.Skip }, a).Results.Single();
        Assert.Equal(Outcome.Skipped, skipped.Outcome);
        Assert.Null(skipped.Output);

        var asked = new List<string>();
        // The callback receives the clashing path and answers with a kind and a flag; it records
        // each path so the test can count how often it was asked.
        o = new Options { AskExists = p => { asked.Add(p); return (ExistsKind.Replace, true); } };
        var replaced = Run(o, a, t.File("b.gif", Gif())).Results;
        Assert.Equal(old, replaced[0].Output);
        // The replaced file now holds the cleaned picture, which is the same GIF without its
        // comment.
        Assert.Equal(Gif(null), File.ReadAllBytes(old));
        Assert.Equal([old], asked);                    // the answer was kept for the rest
        Assert.Equal(ExistsKind.Replace, o.Exists);
        // The name already there may be the original itself: it is never replaced.
        o = new Options { Where = Dest.Folder, Folder = t.Dir, Exists = ExistsKind.Replace };
        // With Replace and the source's own folder as the target, the clash is with the source
        // itself, so the copy is numbered instead.
        Assert.Equal(Path.Combine(t.Dir, "a (2).gif"), Run(o, a).Results.Single().Output);
        Assert.Equal(Gif(), File.ReadAllBytes(a));
    }

    [Fact]
    public void DatesAreKeptOnlyWhenAskedAndACleanFileIsCopied()
    {
        using var t = new Temp();
        var a = t.File("a.gif", Gif());
        var then = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(a, then);
        // Replace lets this second run overwrite Veil/a.gif. Options that leave KeepDates alone
        // carry over the source's last write time.
        Assert.Equal(then, File.GetLastWriteTimeUtc(Run(new Options { Exists = ExistsKind.Replace }, a).Results[0].Output!));
        Assert.NotEqual(then, File.GetLastWriteTimeUtc(Run(new Options { Exists = ExistsKind.Replace, KeepDates = false }, a).Results[0].Output!));

        var clean = t.File("clean.gif", Gif(null));
        var copied = Run(new Options(), clean).Results.Single();
        // A file with nothing to remove is still written to the destination, byte for byte.
        Assert.Equal(Outcome.Copied, copied.Outcome);
        Assert.Equal(Gif(null), File.ReadAllBytes(copied.Output!));
        // In place there is nothing to write, so no output path is reported.
        var left = Run(new Options { Where = Dest.InPlace }, clean).Results.Single();
        Assert.Equal(Outcome.NothingToDo, left.Outcome);
        Assert.Null(left.Output);
    }

    [Fact]
    public void FilesCopiedAsTheyAreCountAsHavingNothingToRemove()
    {
        using var t = new Temp();
        var report = Run(new Options(), t.File("a.gif", Gif(null)), t.File("b.gif", Gif(null)));
        // Copied files count as untouched, not as cleaned.
        Assert.Equal((0, 2), (report.Cleaned, report.Untouched));
    }

    [Fact]
    public void AFileThatCannotBeReadIsSkippedAndTheRestGoOn()
    {
        using var t = new Temp();
        // Only the first 20 bytes survive: the 13-byte header and a comment extension cut off
        // partway.
        var bad = t.File("bad.gif", [.. Gif()[..20]]);
        var report = Run(new Options(), bad, t.File("a.gif", Gif()));
        Assert.Equal(Outcome.Skipped, report.Results[0].Outcome);
        // A skipped file carries a reason.
        Assert.NotEmpty(report.Results[0].Why);
        Assert.Equal(Outcome.Cleaned, report.Results[1].Outcome);
        Assert.Equal((1, 1), (report.Cleaned, report.Skipped));
    }

    [Fact]
    public void NeutralNamesGiveNothingAway()
    {
        using var t = new Temp();
        var report = Run(new Options(), t.File("Holiday Rome.gif", Gif()), t.File("Anna.gif", Gif()));
        // This file is made after the run, so the renaming has to step past an existing
        // photo-001.gif.
        t.File("Veil/photo-001.gif", Gif(null));
        // Neutral renames each result's output and returns how many it renamed. The numbering
        // skips names already in use, which gives 002 and 003.
        Assert.Equal(2, Cleaner.Neutral(report));
        Assert.Equal(["photo-002.gif", "photo-003.gif"], report.Results.Select(r => Path.GetFileName(r.Output!)));
        // The report's output paths are updated to the new names.
        Assert.True(File.Exists(report.Results[0].Output));
    }

    [Fact]
    public void ExpandFindsWhatVeilReadsInNaturalOrder()
    {
        using var t = new Temp();
        // Besides two top-level GIFs, the folder holds a text file, an MP3, a subfolder, the
        // program's own output folders and a file with the temporary prefix.
        foreach (var n in new[] { "p10.gif", "p9.gif", "notes.txt", "song.mp3", "sub/s.gif", "Veil/done.gif",
                     "Veil originals/o.gif", Cleaner.TempPrefix + "x.gif" })
            t.File(n, Gif());
        var p9 = Path.Combine(t.Dir, "p9.gif");
        // With both flags off, only top-level GIFs come back, in natural order (9 before 10). p9
        // is named twice, once directly and once through its folder, yet it is listed once. The
        // output folders, the temporary file, the text file and the MP3 are all left out.
        Assert.Equal(["p9.gif", "p10.gif"], Cleaner.Expand([t.Dir, p9], false, false).Select(Path.GetFileName));
        // With both flags on, the MP3 and the subfolder's GIF join after the top-level files. A
        // path that does not exist adds nothing, and the output folders are still skipped.
        Assert.Equal(["p9.gif", "p10.gif", "song.mp3", "s.gif"],
            Cleaner.Expand([t.Dir, Path.Combine(t.Dir, "gone")], true, true).Select(Path.GetFileName));
    }
}
