/*
 * Holds the shared state that the window reads and changes: the file list, the progress figures,
 * the last batch report, the status message and the Share-folder watcher. Init must run first,
 * because every operation reads settings through Data. AddAsync expands paths, drops paths already
 * in the list, and inspects new files in parallel slices. RunAsync cleans items on a background
 * task, records the batch in history and re-inspects files that were changed in place. Progress
 * updates and watcher events go through Post to the context captured by Init, and each change
 * raises one of the events.
 */
using Veil.Formats;

namespace Veil.Core;

/// <summary>
/// One listed file. Report is replaced after the file is cleaned in place, so it reflects the
/// file's current state.
/// </summary>
public sealed class Item
{
    public string Path = "";
    public Report Report = new();
    public Handler? Handler;
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// The single source of truth the tray window shows. The state machine lives here,
/// so the window cannot disagree about what has already been done.
/// </summary>
public static class Session
{
    public static Db? Data { get; private set; }
    /// <summary>
    /// A gate checked before adding, running and watching. By default everything is permitted.
    /// </summary>
    public static Func<bool> Allowed = () => true;

    public static bool Adding { get; private set; }
    public static bool Running { get; private set; }
    public static bool Busy => Adding || Running;
    /// <summary>
    /// Done and Total count files. Name stays empty while adding and holds the current file's name
    /// while running.
    /// </summary>
    public static (int Done, int Total, string Name) Progress { get; private set; }

    public static readonly List<Item> Items = new();
    public static BatchReport? LastReport { get; private set; }
    public static string Message { get; private set; } = "";
    public static bool MessageIsProblem { get; private set; }
    public static CancellationTokenSource? Control { get; private set; }
    public static Watcher? Watch { get; private set; }

    public static event Action? ListChanged;
    public static event Action? StateChanged;
    public static event Action? WatchChanged;
    public static event Action? HistoryChanged;
    public static event Action<Result>? WatchCleaned;
    public static event Action? WatchRefused;

    /// <summary>
    /// Captured by Init. When it is null, Post runs actions inline on whatever thread calls it.
    /// </summary>
    private static SynchronizationContext? _ui;

    public static void Init(Db db)
    {
        Data = db;
        _ui = SynchronizationContext.Current;
    }

    private static void Post(Action action)
    {
        if (_ui is null) action();
        else _ui.Post(_ => action(), null);
    }

    public static void Say(string message, bool problem = false)
    {
        Message = message;
        MessageIsProblem = problem;
        StateChanged?.Invoke();
    }

    public static void Clear()
    {
        Items.Clear();
        LastReport = null;
        Message = "";
        ListChanged?.Invoke();
    }

    public static void Remove(IEnumerable<Item> items)
    {
        // Item does not override Equals, so matching here is by reference.
        var gone = items.ToHashSet();
        Items.RemoveAll(gone.Contains);
        ListChanged?.Invoke();
    }

    /// <summary>Adds files or whole folders, inspecting new files a few at a time.</summary>
    public static async Task<List<Item>> AddAsync(IReadOnlyList<string> paths)
    {
        var added = new List<Item>();
        if (!Allowed() || paths.Count == 0) return added;
        while (Adding) await Task.Delay(50);
        // A second AddAsync call polls every 50 ms until the earlier one clears Adding, so adds
        // run one after another rather than overlapping.
        Adding = true;
        StateChanged?.Invoke();
        try
        {
            var settings = Data!.LoadSettings();
            var files = await Task.Run(() =>
                Cleaner.Expand(paths, settings.Subfolders, settings.Music));

            // The list is compared case-insensitively, and HashSet.Add returns false for a repeat,
            // so duplicates inside the new paths are dropped too.
            var known = Items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            files = files.Where(f => known.Add(f)).ToList();
            if (files.Count == 0 && paths.Count > 0)
                Say(paths.Any(Directory.Exists)
                    ? "No files Veil reads were found there, or they are already in the list."
                    : "Those files are already in the list.", problem: true);

            // For example, 300 files give slices starting at 0, 120 and 240, and progress reports
            // Done as 0, 120 and then 240.
            const int chunk = 120;
            for (int at = 0; at < files.Count; at += chunk)
            {
                var slice = files.Skip(at).Take(chunk).ToList();
                Progress = (at, files.Count, "");
                StateChanged?.Invoke();

                // Uses between 2 and 6 workers. AsOrdered keeps each slice in its expanded order,
                // so items are added in path order.
                var batch = await Task.Run(() => slice.AsParallel().AsOrdered()
                    .WithDegreeOfParallelism(Math.Clamp(Environment.ProcessorCount, 2, 6))
                    .Select(f =>
                    {
                        var report = Registry.Inspect(f, out var handler, compareThumbnail: false);
                        return new Item { Path = f, Report = report, Handler = handler };
                    }).ToList());

                // Checked after each slice. A slice inspected after permission is withdrawn is
                // discarded, while slices already added stay in the list.
                if (!Allowed()) break;            // the lock arrived mid-add
                Items.AddRange(batch);
                added.AddRange(batch);
                ListChanged?.Invoke();
            }
        }
        finally
        {
            // Runs even when Expand or Inspect throws, so Adding cannot stay set.
            Adding = false;
            StateChanged?.Invoke();
        }
        return added;
    }

    public static async Task<BatchReport?> RunAsync(IReadOnlyList<Item> items, Plan plan,
                                                    Options options, string source = "Window")
    {
        // Unlike AddAsync, a second run is not queued; it returns null at once.
        if (!Allowed() || Running || items.Count == 0) return null;
        Running = true;
        // Its token reaches Cleaner.Run, so cancelling Control stops the batch.
        Control = new CancellationTokenSource();
        Progress = (0, items.Count, "");
        Message = "";
        StateChanged?.Invoke();
        BatchReport report;
        try
        {
            var files = items.Select(i => (i.Report, i.Handler)).ToList();
            var token = Control.Token;
            long last = 0;
            report = await Task.Run(() => Cleaner.Run(files, plan, options,
                (i, name) =>
                {
                    var now = Environment.TickCount64;
                    // The first callback always posts. After that, a callback within 120 ms of the
                    // last posted one is dropped: with callbacks at 0, 50 and 130 ms, the 50 ms
                    // one is skipped.
                    if (now - Interlocked.Read(ref last) < 120 && i > 0) return;  // do not flood the UI
                    Interlocked.Exchange(ref last, now);
                    Post(() =>
                    {
                        Progress = (i, files.Count, name);
                        StateChanged?.Invoke();
                    });
                }, token));

            report.Source = source;
            var settings = Data!.LoadSettings();
            // One history row per batch. The setting decides whether file names go into it.
            Data.AddBatch(report.Row(settings.NamesInHistory));
            // The output folder is remembered only when the batch produced one.
            if (report.OutputFolder is not null)
            {
                settings.LastOutputFolder = report.OutputFolder;
                Data.SaveSettings(settings);
            }

            // Anything cleaned in place changed on disk; its row must say so.
            foreach (var r in report.Results.Where(r => r.Output is not null &&
                string.Equals(r.Output, r.Source, StringComparison.OrdinalIgnoreCase)))
            {
                // Matched by plain string equality with Source. A report whose source is no longer
                // in items is skipped.
                var item = items.FirstOrDefault(i => i.Path == r.Source);
                if (item is not null)
                    item.Report = await Task.Run(() => Registry.Inspect(item.Path, true));
            }

            // Set only on success. If Cleaner.Run throws, the finally block clears the flags and
            // the exception propagates before the events below are raised.
            LastReport = report;
        }
        finally
        {
            Running = false;
            Control = null;
        }
        ListChanged?.Invoke();
        HistoryChanged?.Invoke();
        StateChanged?.Invoke();
        return report;
    }

    /// <summary>Starts or stops the Share-folder watcher to match the settings.</summary>
    public static void ApplyWatch()
    {
        var settings = Data!.LoadSettings();
        bool wanted = settings.WatchOn && settings.WatchFolder.Length > 0 && Allowed();

        // An existing watcher is dropped if it is no longer wanted, if it watches a different
        // folder (full paths compared case-insensitively) or if it has stopped running. A new one
        // is then created below when it is wanted.
        if (Watch is not null &&
            (!wanted || !string.Equals(Watch.Folder,
                                       Path.GetFullPath(settings.WatchFolder),
                                       StringComparison.OrdinalIgnoreCase) || !Watch.Running))
        {
            Watch.Dispose();
            Watch = null;
        }

        if (wanted && Watch is null)
        {
            try
            {
                // The plan and the number of days to keep are passed as functions that reload
                // settings on every call, so a settings change reaches a running watcher.
                var watcher = new Watcher(settings.WatchFolder, Data,
                    () => Data.LoadSettings().PlanFor(Data.LoadSettings().WatchLevel),
                    () => Data.LoadSettings().WatchKeepDays, Allowed);
                watcher.Cleaned += r => Post(() => OnWatchCleaned(r));
                // A refusal disposes the watcher and clears it. Nothing restarts it until
                // ApplyWatch is called again.
                watcher.Refused  += () => Post(() =>
                {
                    Watch?.Dispose();
                    Watch = null;
                    WatchRefused?.Invoke();
                    WatchChanged?.Invoke();
                });
                Watch = watcher;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only I/O, access and argument errors are reported. Other exceptions propagate,
                // and WatchChanged is not raised.
                Log.Write("Share folder: " + ex.Message);
                Say("The Share folder could not be watched: " + ex.Message, problem: true);
            }
        }
        WatchChanged?.Invoke();
    }

    private static void OnWatchCleaned(Result r)
    {
        var settings = Data!.LoadSettings();
        // Only a cleaned or partly cleaned file belongs in the history.
        if (r.Outcome is Outcome.Cleaned or Outcome.Partly)
        {
            // Each file the watcher cleans becomes its own one-result batch in history.
            var quiet = new BatchReport
            {
                Plan = settings.PlanFor(settings.WatchLevel),
                Results = { r },
                Source = "Share folder",
            };
            // The level is applied only when WatchLevel parses as a Level; otherwise the plan
            // keeps the level PlanFor gave it.
            if (Enum.TryParse(settings.WatchLevel, out Level watchLevel))
                quiet.Plan.Level = watchLevel;
            Data.AddBatch(quiet.Row(settings.NamesInHistory));
            HistoryChanged?.Invoke();
        }
        // Raised for every watcher result, including ones not written to history.
        WatchCleaned?.Invoke(r);
    }

    public static void StopWatch()
    {
        Watch?.Dispose();
        Watch = null;
        WatchChanged?.Invoke();
    }
}
