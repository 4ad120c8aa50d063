using Veil.Formats;

namespace Veil.Core;

/// <summary>
/// The share folder: Veil watches a folder with a file-system watcher and cleans every new file in
/// it once it stops being written to, setting the original aside rather than destroying anything.
/// Each result is handed on through <see cref="Cleaned"/>.
/// </summary>
public sealed class Watcher : IDisposable
{
    /// <summary>The subfolder the originals are set aside in.</summary>
    public const string OriginalsName = "Veil originals";

    private const long Debounce = 1200;       // ms to wait after the last event before a look
    private const long BusyRetry = 1500;      // ms to wait before looking again at a busy file

    private readonly string _folder;
    private readonly Db _db;
    private readonly Func<Plan> _plan;        // read at clean time: the settings may change
    private readonly Func<bool> _allowed;
    private readonly Func<int> _keepDays;     // how many days originals are kept
    private readonly FileSystemWatcher _fs;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// 0 or 1, set with Interlocked, so timer ticks never overlap.
    /// </summary>
    private int _working;                     // a clean is in the air
    /// <summary>
    /// Zero at first, so the first tick runs a purge straight away.
    /// </summary>
    private long _purgeAt;                    // when the next age purge is due
    private volatile bool _stopped;

    /// <summary>A file was cleaned or skipped: the result.</summary>
    public event Action<Result>? Cleaned;

    /// <summary>The watch has stopped because cleaning is no longer allowed.</summary>
    public event Action? Refused;

    /// <summary>The watched folder.</summary>
    public string Folder => _folder;

    /// <summary>Where the originals are set aside.</summary>
    public string Originals => Path.Combine(_folder, OriginalsName);

    /// <summary>True until the watch is stopped or disposed.</summary>
    public bool Running => !_stopped;

    // Files seen by the watcher, with the EARLIEST time to consider them again (debounce) and what
    // they looked like when noticed (a different size later means still writing).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long due, long size, int tries)> _queue = new(StringComparer.OrdinalIgnoreCase);
    // Files already handled: path → (size, last-write tick) at the time, so a natural re-seen event
    // (the watcher fires on the save rename-over) cleans each file once.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long size, long written)> _done = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folder is created if absent. A bad path throws here, before any event is wired.
    /// </summary>
    public Watcher(string folder, Db db, Func<Plan> plan, Func<int> keepDays, Func<bool> allowed)
    {
        _folder = Path.GetFullPath(folder);
        _db = db;
        _plan = plan;
        _keepDays = keepDays;
        _allowed = allowed;
        Directory.CreateDirectory(_folder);

        // Subfolders are left alone, which also keeps the originals folder and its moves out of
        // the queue.
        _fs = new FileSystemWatcher(_folder)
        {
            IncludeSubdirectories = false,                    // this folder's files, flat
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };
        _fs.Created += (_, e) => Queue(e.FullPath);
        _fs.Changed += (_, e) => Queue(e.FullPath);
        _fs.Renamed += (_, e) => Queue(e.FullPath);
        _fs.Error += (_, _) => Sweep();                       // buffer overflow: look again
        _fs.EnableRaisingEvents = true;

        // Ticks every 500 ms, so a due entry waits up to half a second more.
        _timer = new System.Threading.Timer(_ => Tick(), null, 500, 500);
        // This runs after events are enabled, so a file arriving in between may be queued twice.
        // The path key merges the two.
        Sweep();    // what was already in the folder when the watch starts
    }

    public void Dispose()
    {
        // Set first, so Queue and Tick on other threads return early while the watcher and timer
        // are disposed.
        _stopped = true;
        _fs.Dispose();
        _timer.Dispose();
    }

    // Looks at every file already in the folder (at start, after an error).
    private void Sweep()
    {
        try { foreach (var f in Directory.EnumerateFiles(_folder)) Queue(f); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Write("Share folder: " + ex.Message); }
    }

    private void Queue(string path)
    {
        if (_stopped) return;
        var name = Path.GetFileName(path);
        if (name.StartsWith(Cleaner.TempPrefix, StringComparison.Ordinal) || // our own temp files
            name.StartsWith('.') ||                                    // dotfiles (incl. .DS_Store)
            name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return;
        // A new entry starts at size −1, so the first look always requeues it with its real size.
        // A file is cleaned only once its length holds across one BusyRetry, at least 1.2 s + 1.5
        // s after the last event. A later event pushes the time back but keeps the size and tries.
        _queue.AddOrUpdate(path, _ => (Environment.TickCount64 + Debounce, -1, 0),
            (_, old) => (Environment.TickCount64 + Debounce, old.size, old.tries));
    }

    private void Tick()
    {
        // Exchange returns the previous value. A 1 means an earlier tick is still working, so this
        // one is skipped.
        if (_stopped || Interlocked.Exchange(ref _working, 1) == 1) return;
        try
        {
            // When cleaning is no longer allowed the watch STOPS, rather than spinning
            // forever on a folder it can no longer serve.
            if (!_allowed())
            { _stopped = true; _fs.EnableRaisingEvents = false; _queue.Clear(); Refused?.Invoke(); return; }
            var now = Environment.TickCount64;
            // snapshot: entries may be added/removed while we work.
            foreach (var (path, state) in _queue.ToArray())
            {
                // Entries not yet due stay queued. Once stopped, the rest are left.
                if (state.due > now || _stopped) continue;
                // Removed before handling so Again can put it back with a new state. An event
                // during handling re-adds it.
                _queue.TryRemove(path, out _);
                Handle(path, state);
            }
            if (now > _purgeAt)
            {
                _purgeAt = now + 3600_000;   // hourly sweep of expired originals
                Purge();
            }
        }
        catch (Exception ex) { Log.Write("Share folder: " + ex); }
        finally { Interlocked.Exchange(ref _working, 0); }
    }

    private void Handle(string path, (long due, long size, int tries) state)
    {
        // Records the file as handled, as it is now.
        void Remember()
        {
            try
            {
                var now = new FileInfo(path);
                // Recorded after any replacement, so the rename-over event for the cleaned file
                // matches and is dropped. A later change of length or write time cleans it again.
                if (now.Exists) _done[path] = (now.Length, now.LastWriteTimeUtc.Ticks);
            }
            catch (IOException) { }
        }

        FileInfo info;
        try
        {
            info = new FileInfo(path);
            // Directory events, such as the originals folder being created, are ignored.
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0) return;
            if (_done.TryGetValue(path, out var done) && done.size == info.Length &&
                done.written == info.LastWriteTimeUtc.Ticks) return;         // natural duplicate
            // Sizes differ on every first look (−1) and while the file grows; both requeue with
            // the length just seen.
            if (info.Length != state.size) { Again(path, info.Length, state.tries); return; } // still growing
            // Is someone writing it? (exclusive open check)
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        catch (IOException) { Again(path, state.size, state.tries); return; }
        catch (UnauthorizedAccessException) { Again(path, state.size, state.tries); return; }

        // The exclusive-open check passed, so no other handle was open a moment ago.
        var before = Registry.Inspect(path, out var handler);
        var result = new Result { Source = path, Before = before };
        var plan = _plan();

        // Skipped files are remembered, so they are reported once, not on every event, until they
        // change.
        if (handler is null || before.Problem is not null || !before.CanClean)
        {
            result.Outcome = Outcome.Skipped;
            result.Why = before.Problem ?? before.ViewOnly ?? "It is not a kind of file Veil reads.";
            Remember();
            Cleaned?.Invoke(result);
            return;
        }
        // Nothing left to remove: remembered, with no event raised.
        if (!before.Hit(plan).Any(f => !f.Fixed)) { Remember(); return; }  // already clean: no noise

        // The prefixed name is cut to 18 characters and then given the extension. Queue drops
        // names with this prefix, so the temp never cleans itself.
        var temp = Path.Combine(_folder, $"{Cleaner.TempPrefix}{Guid.NewGuid():N}"[..18] + info.Extension);
        if (!Cleaner.Produce(result, handler, plan, temp)) { Remember(); Cleaned?.Invoke(result); return; }

        string? original = null;
        try
        {
            Directory.CreateDirectory(Originals);
            original = Cleaner.Unique(Path.Combine(Originals, info.Name));
            // FileInfo keeps the values it read earlier, so these are the original file's times,
            // not the cleaned file's.
            var created = info.CreationTimeUtc;
            var written = info.LastWriteTimeUtc;
            // The order matters: if the second move fails, the path is empty and the temp still
            // exists, which the catch below uses to put the original back.
            File.Move(path, original);                       // the original goes aside...
            _db.AddOriginal(original, Fmt.Now);
            File.Move(temp, path);                           // ...and the cleaned file takes its name
            result.Output = path;
            result.Outcome = result.Remaining.Count == 0 ? Outcome.Cleaned : Outcome.Partly;
            File.SetCreationTimeUtc(path, created);          // timestamps kept
            File.SetLastWriteTimeUtc(path, written);
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && !File.Exists(temp)) { }  // in its place: only its timestamps were not kept
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The original is moved back only when nothing took its name.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            if (original != null && File.Exists(original) && !File.Exists(path))
            {   // the original goes back to its name, and is no longer one of those kept aside
                // Forgotten so a later purge does not recycle the file now back under its own
                // name.
                try { File.Move(original, path); _db.ForgetOriginal(original); } catch (IOException) { }
            }
            result.Outcome = Outcome.Failed;
            result.Why = "The cleaned file could not be put in place: " + ex.Message;
            result.After = null;
        }
        Remember();
        Cleaned?.Invoke(result);
    }

    // Puts a file back on the queue for another look after an interval (it was still being written),
    // up to a limit, so a file mid-save is cleaned the second time round.
    private void Again(string path, long size, int tries)
    {
        // 400 tries at 1.5 s is about 10 minutes. After that the file is dropped until a new event
        // starts the count from zero.
        if (tries >= 400) return;    // about 10 minutes of trying: stop looking
        _queue[path] = (Environment.TickCount64 + BusyRetry, size, tries + 1);
    }

    /// <summary>Removes originals kept longer than the set period.</summary>
    public void Purge()
    {
        // At least one day even when the setting is zero or negative. For 7 days that is 604 800
        // s.
        var keep = Math.Max(1, _keepDays()) * 24L * 3600;
        foreach (var path in _db.OriginalsBefore(Fmt.Now - keep))
        {
            try
            {
                // Only files still inside the originals folder are touched.
                if (File.Exists(path))
                {
                    var full = Path.GetFullPath(path);
                    // The separator makes a folder like "Veil originals2" fail the prefix test.
                    // Outside files stay on disk. The Recycle Bin is tried first; a file is
                    // deleted outright only when Send reports a problem.
                    if (full.StartsWith(Originals + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && RecycleBin.Send(path) is not null)
                        File.Delete(path);
                }
                // The row is dropped even when the file was missing or outside the folder. An IO
                // error skips this, so the path is tried again at the next purge.
                _db.ForgetOriginal(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Write("Share folder originals: " + ex.Message); }
        }
    }
}
