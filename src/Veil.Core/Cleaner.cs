namespace Veil.Core;

/// <summary>What a run did. Held while it is on screen, then filed into History as one row.</summary>
public sealed class BatchReport
{
    public readonly List<Result> Results = [];
    public Plan Plan = new();
    public Options Options = new();
    public bool Cancelled;
    public long At = Fmt.Now;                            // when the run was made, for the history
    public string Source = "Window";                    // where the files came from, for the history

    /// <summary>
    /// Partly counts here as cleaned and is also counted on its own by Partly; Skipped and Failed
    /// both land in Skipped.
    /// </summary>
    public int Cleaned => Results.Count(r => r.Outcome is Outcome.Cleaned or Outcome.Partly);
    public int Untouched => Results.Count(r => r.Outcome is Outcome.Copied or Outcome.NothingToDo);
    public int Skipped => Results.Count(r => r.Outcome is Outcome.Skipped or Outcome.Failed);
    public int WithLocation => Results.Count(r => r.Before.HasLocation);
    public int FieldsRemoved => Results.Sum(r => r.Removed);
    public int Partly => Results.Count(r => r.Outcome == Outcome.Partly);

    /// <summary>The folder the made files went to — one output folder per run, so every result shares it.</summary>
    public string? OutputFolder =>
        Path.GetDirectoryName(Results.FirstOrDefault(r => r.Output != null)?.Output);

    /// <summary>
    /// Only results with a file to show (After set) count, so skipped, failed and replaced-away
    /// results add nothing left behind.
    /// </summary>
    public int Left(Group g) => Results.Where(r => r.After != null).Sum(r => r.Remaining.Count(f => f.Group == g));

    /// <summary>The history line for this run.</summary>
    public BatchRow Row(bool names) => new()
    {
        Ts = At,
        Level = Plan.Edits is { Any: true } && Plan.Remove.Count == 0 ? "Edit" : Cats.Name(Plan.Level),
        Source = Source,
        Files = Results.Count,
        Cleaned = Cleaned,
        Skipped = Skipped,
        WithLocation = WithLocation,
        FieldsRemoved = FieldsRemoved,
        Names = names ? string.Join("\n", Results.Take(300).Select(r => Path.GetFileName(r.Source))) : "",
    };
}

/// <summary>
/// Clean a set of files and put the cleaned copies beside the originals, or into an output folder.
/// The original is sent to the Recycle Bin unless the user asked for copies, and the cleaned file
/// keeps the original's name, and its dates when asked to.
/// </summary>
public static class Cleaner
{
    /// <summary>
    /// Expand passes over any file starting with this, so a leftover temp copy is never cleaned as
    /// a new input.
    /// </summary>
    public const string TempPrefix = "~veil-";          // ~ sorts every temp copy together, above normal files
    static Result Skip(Result r, string why, Outcome outcome = Outcome.Skipped)
    {
        r.Outcome = outcome; r.Why = why; return r;
    }

    /// <summary>name.ext, then with (2), (3)… added until nothing of that name is already there.</summary>
    public static string Unique(string path)
    {
        // Folders count as taken too, since a move onto a folder's name fails. With "a.jpg" and "a
        // (2).jpg" there, this gives "a (3).jpg"; the loop has no upper bound.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{name} ({n}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// A temp file that cannot be removed is left behind rather than turning the result into an
    /// error.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Write the cleaned copy to <paramref name="temp"/>, then re-read it. False means the file
    /// could not be produced or checked and <paramref name="temp"/> has been removed.</summary>
    public static bool Produce(Result r, Formats.Handler handler, Plan plan, string temp)
    {
        try
        {
            // The handler may leave a partly written temp behind when it throws, hence the delete
            // below.
            handler.Clean(r.Source, temp, plan);
        }
        catch (Exception e) when (e is VeilException or IOException or UnauthorizedAccessException
            or InvalidDataException or OverflowException or IndexOutOfRangeException
            or ArgumentException or OutOfMemoryException or FormatException)
        {
            TryDelete(temp);
            // EndOfStreamException is an IOException, so it must stay above the IOException arm or
            // its message is never used.
            Skip(r, e switch
            {
                VeilException => e.Message,
                UnauthorizedAccessException => "Windows does not allow Veil to write there.",
                EndOfStreamException => "The file is cut short. Nothing was written.",
                IOException => "It could not be written: " + e.Message,
                OutOfMemoryException => "The file is too large to work on in this PC's memory.",
                _ => "The file is damaged in a way that stopped the cleaning. Nothing was written.",
            }, Outcome.Failed);
            return false;
        }
        // The cleaned copy is judged by reading it back, not by trusting the handler.
        var after = Formats.Registry.Inspect(temp, false)!;
        if (after.Problem != null)
        {
            TryDelete(temp);
            Skip(r, "The cleaned copy could not be read back, so it was thrown away: " + after.Problem,
                Outcome.Failed);
            return false;
        }
        r.After = after;
        r.Remaining = after.Hit(plan).ToList();
        // Clamped at zero when more hits remain than there were before. With 7 hits before and 2
        // after, 5 were removed.
        r.Removed = Math.Max(0, r.Before.Hit(plan).Count() - r.Remaining.Count);
        return true;
    }

    public static Result One(Report before, Formats.Handler? handler, Plan plan, Options o)
    {
        var r = new Result { Source = before.Path, Before = before };
        // The checks run from cheapest to the one that touches the disk; the first that fails
        // names the reason.
        if (before.Problem != null || handler == null)
            return Skip(r, before.Problem ?? "It is not a kind of file Veil reads.");
        if (!before.CanClean)
            return Skip(r, before.ViewOnly ?? "This kind of file can only be looked at.");
        bool editing = plan.Edits is { Any: true };
        if (editing && !before.CanEdit)
            return Skip(r, "Author, date and location cannot be written into " + before.Format + " files.");
        // For documents an edit with no author and nothing to remove has nothing it can write.
        if (editing && before.Kind == FileKind.Document && plan.Edits!.Author == null && plan.Remove.Count == 0)
            return Skip(r, "Only the author can be written into documents.");
        if (!File.Exists(before.Path))
            return Skip(r, "The file is no longer there.");

        // Hits marked Fixed do not count as something to remove, so a file with only those is
        // copied as it is, or left alone.
        bool copyOnly = !editing && !before.Hit(plan).Any(f => !f.Fixed);
        // Left in place, such a file is neither copied nor sent to the bin; its report stands for
        // both before and after.
        if (copyOnly && o.Where == Dest.InPlace)
        {
            r.After = before;
            r.Remaining = before.Hit(plan).ToList();
            return Skip(r, "There was nothing to remove.", Outcome.NothingToDo);
        }

        var targetFolder = o.TargetFolder(before.Path);
        var destination = Path.Combine(targetFolder, Path.GetFileName(before.Path));

        // The finished copy is made next to where it will end up, so putting it in place at the end is
        // one rename - they can only be one folder if they are on one disk.
        var temp = Path.Combine(targetFolder, TempPrefix + Guid.NewGuid().ToString("N")[..12] + Path.GetExtension(before.Path));

        // The dates are read now, because in place the original goes to the bin before the copy
        // takes its name.
        DateTime cTime, wTime;
        try
        {
            var fi = new FileInfo(before.Path);
            (cTime, wTime) = (fi.CreationTimeUtc, fi.LastWriteTimeUtc);
            // Also needed for the temp copy, which is made inside this folder.
            Directory.CreateDirectory(targetFolder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Skip(r, "The output folder could not be made: " + e.Message, Outcome.Failed);
        }

        if (copyOnly)
        {
            try
            {
                File.Copy(before.Path, temp);
                // The copy does not keep the original's read-only, hidden or other attributes.
                File.SetAttributes(temp, FileAttributes.Normal);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                TryDelete(temp);
                return Skip(r, "It could not be copied: " + e.Message, Outcome.Failed);
            }
            r.After = before;
            r.Remaining = before.Hit(plan).ToList();
        }
        else if (!Produce(r, handler, plan, temp))
            return r;

        try
        {
            // Same folder and a new name: the original goes to the bin first, then the folder is free.
            if (o.Where == Dest.InPlace)
            {
                // If the bin refuses the original, the temp copy is dropped and the original stays
                // untouched, so this is a skip, not a failure.
                var sendFail = RecycleBin.Send(before.Path);
                if (sendFail != null)
                {
                    TryDelete(temp);
                    return Skip(r, "The original could not be put in the Recycle Bin, so it was left as it is. "
                        + sendFail);
                }
            }
            else if (File.Exists(destination) || Directory.Exists(destination))
            {
                var choice = o.Exists;
                // the name already there may be the original itself; it is never replaced, a number is added
                if (string.Equals(Path.GetFullPath(destination), Path.GetFullPath(before.Path),
                    StringComparison.OrdinalIgnoreCase))
                    choice = ExistsKind.AddNumber;
                if (choice == ExistsKind.Ask)
                {
                    // With no one to ask, a number is added and that choice holds for the rest of
                    // the run.
                    var (asked, all) = o.AskExists?.Invoke(destination)
                        ?? (ExistsKind.AddNumber, true);
                    choice = asked;
                    if (all) o.Exists = asked;
                }
                // a folder of that name is never replaced
                if (choice == ExistsKind.Skip || (Directory.Exists(destination) && choice == ExistsKind.Replace))
                {
                    TryDelete(temp);
                    // Cleared so the copy that was thrown away is not counted in what is left.
                    r.After = null;
                    return Skip(r, "A file of that name is already in the output folder.");
                }
                if (choice == ExistsKind.Replace)
                {
                    var sendFail = RecycleBin.Send(destination);
                    if (sendFail != null)
                    {
                        TryDelete(temp);
                        r.After = null;
                        return Skip(r, "The file already there could not be put in the Recycle Bin, so it was "
                            + "not replaced. " + sendFail);
                    }
                }
                else destination = Unique(destination);
            }
            // Move does not overwrite; a name taken in the meantime throws and lands in the first
            // catch below, as the temp is still there.
            File.Move(temp, destination);
            if (o.KeepDates)
            {
                File.SetCreationTimeUtc(destination, cTime);
                File.SetLastWriteTimeUtc(destination, wTime);
            }
            else
            {
                File.SetCreationTimeUtc(destination, DateTime.UtcNow);
                File.SetLastWriteTimeUtc(destination, DateTime.UtcNow);
            }
        }
        catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && File.Exists(temp))
        {
            r.After = null;
            // the original is already in the Recycle Bin: the cleaned copy is all that is left here
            if (o.Where == Dest.InPlace)
                return Skip(r, "The cleaned file could not be put in place: " + e.Message + " The original is in the "
                    + "Recycle Bin; the cleaned copy is kept as " + Path.GetFileName(temp) + ".", Outcome.Failed);
            TryDelete(temp);
            return Skip(r, "The cleaned file could not be put in place: " + e.Message, Outcome.Failed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }  // it is where it goes: only its dates were not set

        r.Output = destination;
        // r.After was read from the temp copy; it now names the finished file.
        if (r.After != null && r.After != before) r.After.Path = destination;
        r.Outcome = copyOnly ? Outcome.Copied : r.Remaining.Count == 0 ? Outcome.Cleaned : Outcome.Partly;
        r.Why = copyOnly ? "There was nothing to remove; it was copied as it is." : "";
        return r;
    }

    /// <summary>
    /// <paramref name="cancel"/> stops the run between files; ones that are not started are left out
    /// of the results, ones that are finished are kept.
    /// </summary>
    public static BatchReport Run(IReadOnlyList<(Report before, Formats.Handler handler)> files,
        Plan plan, Options o, Action<int, string>? progress = null, CancellationToken cancel = default)
    {
        var report = new BatchReport { Plan = plan, Options = o };
        for (int i = 0; i < files.Count; i++)
        {
            // Checked only between files, so a file that has started always finishes and is kept.
            if (cancel.IsCancellationRequested) { report.Cancelled = true; break; }
            progress?.Invoke(i, Path.GetFileName(files[i].before.Path));
            // Any other exception costs only this file; the run goes on with the next one.
            try { report.Results.Add(One(files[i].before, files[i].handler, plan, o)); }
            catch (Exception e)
            {
                Log.Write($"Cleaning a {files[i].before.Format} file failed: {e}");
                report.Results.Add(new Result
                {
                    Source = files[i].before.Path,
                    Before = files[i].before,
                    Outcome = Outcome.Failed,
                    Why = "Something unexpected went wrong; nothing was changed. The details are in Veil's log.",
                });
            }
        }
        return report;
    }

    static string Stem(FileKind k) => k switch
    {
        FileKind.Photo or FileKind.Raw => "photo",
        FileKind.Video => "video",
        FileKind.Audio => "audio",
        FileKind.Document => "document",
        _ => "file",
    };

    /// <summary>Gives every made file a plain name (photo-001.jpg, video-001.mp4, …), numbered per folder
    /// and kind, so the names give nothing away. Returns how many were renamed.</summary>
    public static int Neutral(BatchReport report)
    {
        int n = 0;
        // the sequence restarts in every folder
        foreach (var g in report.Results
            .Where(r => r.Output != null && File.Exists(r.Output)
                     && !string.Equals(r.Output, r.Source, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => (Dir: Path.GetDirectoryName(r.Output!)!.ToLowerInvariant(), Stem: Stem(r.Before.Kind))))
        {
            int k = 0;
            foreach (var r in g)
            {
                var folder = Path.GetDirectoryName(r.Output!)!;
                var ext = Path.GetExtension(r.Output!).ToLowerInvariant();
                string path;
                // k runs across the whole group and steps past names already taken: with
                // photo-001.jpg there, the first photo becomes photo-002.jpg.
                do path = Path.Combine(folder, $"{g.Key.Stem}-{++k:000}{ext}");
                while (File.Exists(path) || Directory.Exists(path));
                try
                {
                    // If the move fails the file keeps its name and its number is left unused.
                    File.Move(r.Output!, path);
                    r.Output = path;
                    // After follows the file only when it is a report of the made copy.
                    if (r.After != null && r.After != r.Before) r.After.Path = path;
                    n++;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return n;
    }

    /// <summary>Takes files and folders, sorts what it finds in a fixed order (dates differ between
    /// two copies of the same camera burst; the names do not), and skips folders Veil itself writes
    /// into, so a second pass does not pick up the first one's output.</summary>
    public static List<string> Expand(IEnumerable<string> paths, bool subfolders, bool music)
    {
        var keep = new List<string>();
        // NTFS does not tell case apart, so neither does this set.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var opts = new EnumerationOptions { RecurseSubdirectories = subfolders, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        foreach (var p in paths)
        {
            try  // a folder can vanish mid-run; one missing name must not lose the rest
            {
                if (Directory.Exists(p))
                {
                    var found = Directory.EnumerateFiles(p, "*", opts)
                        .Order(NaturalComparer.Instance);
                    foreach (var f in found)
                    {
                        if (Path.GetFileName(f).StartsWith(TempPrefix, StringComparison.Ordinal)) continue;
                        if (!Formats.Registry.Wanted(f, music)) continue;
                        // Only the folders below p are checked, so p itself may be such a folder.
                        // For p C:\A and f C:\A\x\y.jpg this is ["x"].
                        var inside = Path.GetRelativePath(p, f).Split(Path.DirectorySeparatorChar)[..^1];
                        if (inside.Any(part => part.Equals(Options.BesideName, StringComparison.OrdinalIgnoreCase)
                            || part.Equals(Watcher.OriginalsName, StringComparison.OrdinalIgnoreCase))) continue;
                        if (seen.Add(f)) keep.Add(f);                     // NTFS is not case sensitive
                    }
                }
                else if (File.Exists(p) && seen.Add(Path.GetFullPath(p)))
                    keep.Add(Path.GetFullPath(p));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return keep;
    }
}
