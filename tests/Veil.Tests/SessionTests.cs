/*
 * Runs the static Session, the Share-folder watcher and Db against a data folder inside a fresh
 * Temp. Because Session and Paths are static, the constructor points Paths at this test's folder,
 * opens a Db, binds Session to it, allows runs and empties the item list. Dispose then stops the
 * watcher, closes the database and deletes the folder. GIF inputs come from CleanerTests through
 * the static using.
 */
using static Veil.Tests.CleanerTests;

namespace Veil.Tests;

/// <summary>The session, the Share folder and the database, each test with a data folder of its own.</summary>
public sealed class SessionTests : IDisposable
{
    readonly Temp _t = new();
    readonly Db _db;

    public SessionTests()
    {
        // Paths.Init has to come first so that new Db creates its database under this test's data
        // folder.
        Paths.Init(["--data", Path.Combine(_t.Dir, "data")]);
        _db = new Db();
        Session.Init(_db);
        Session.Allowed = () => true;
        Session.Clear();
    }

    public void Dispose()
    {
        Session.StopWatch();
        _db.Dispose();
        // Pooled SQLite connections can keep the database file open; Temp.Dispose ignores
        // IOException, so without this call the folder could be left behind without any error.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _t.Dispose();
    }

    [Fact]
    public async Task AddsAndCleansFilesIntoTheHistory()
    {
        var a = _t.File("in/a.gif", Gif());
        // The second file uses Gif(null), which the run below reports as Copied rather than
        // Cleaned.
        _t.File("in/b.gif", Gif(null));
        Assert.Equal(2, (await Session.AddAsync([Path.Combine(_t.Dir, "in")])).Count);
        // Adding a file already in the list adds nothing and sets the message as a problem.
        Assert.Empty(await Session.AddAsync([a]));                 // already in the list
        Assert.True(Session.MessageIsProblem);

        var report = await Session.RunAsync(Session.Items, _db.LoadSettings().PlanFor("Personal"), new Options());
        Assert.Equal([Outcome.Cleaned, Outcome.Copied], report!.Results.Select(r => r.Outcome));
        var row = _db.Batches().Single();
        // One batch row is written for the run: two files, one cleaned, and no names, because
        // names are off in history.
        Assert.Equal(("Personal details", "Window", 2L, 1L, ""), (row.Level, row.Source, row.Files, row.Cleaned, row.Names));
        // With default options, output goes to a Veil folder beside the inputs, and that folder is
        // remembered.
        Assert.Equal(Path.Combine(_t.Dir, "in", "Veil"), _db.LoadSettings().LastOutputFolder);

        // The flag is set on the loaded settings without SaveSettings, and the next batch then
        // records the names joined by newlines; Batches()[0] is the newest row.
        _db.LoadSettings().NamesInHistory = true;
        // Replace lets the second run overwrite the first run's outputs.
        await Session.RunAsync(Session.Items, Plan.For(Level.Location), new Options { Exists = ExistsKind.Replace });
        Assert.Equal("a.gif\nb.gif", _db.Batches()[0].Names);

        Session.Allowed = () => false;
        // When Allowed returns false, RunAsync gives null instead of a report.
        Assert.Null(await Session.RunAsync(Session.Items, Plan.For(Level.Personal), new Options()));
    }

    [Fact]
    public async Task TheShareFolderCleansWhatIsPutThereAndKeepsTheOriginal()
    {
        var share = Path.Combine(_t.Dir, "Share");
        var s = _db.LoadSettings();
        (s.WatchOn, s.WatchFolder) = (true, share);
        // The watch settings are saved before ApplyWatch, which starts the watcher from them.
        _db.SaveSettings(s);
        // The source turns the WatchCleaned event into an awaitable task; TrySetResult ignores any
        // later events.
        var cleaned = new TaskCompletionSource<Result>();
        bool allowed = true;
        Session.Allowed = () => allowed;                // as the licence is read: live
        Session.WatchCleaned += Done;
        // Session is static, so Done is removed in finally; otherwise it would keep firing in
        // later tests.
        try
        {
            Session.ApplyWatch();
            Assert.NotNull(Session.Watch);
            var a = _t.File("Share/a.gif", Gif());
            // The timeout makes a watcher that never fires fail the test instead of hanging it.
            var r = await cleaned.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // The output is the input's own path: the file is cleaned in place, and its untouched
            // bytes are kept in the originals subfolder.
            Assert.Equal((Outcome.Cleaned, a), (r.Outcome, r.Output));
            Assert.False(Registry.Inspect(a).Has(Cat.Comment));
            var original = Path.Combine(share, Watcher.OriginalsName, "a.gif");
            Assert.Equal(Gif(), File.ReadAllBytes(original));
            Assert.Equal([original], _db.OriginalsBefore(Fmt.Now + 1));
            Assert.Equal("Share folder", _db.Batches().Single().Source);

            // Originals go once they have been kept the days set, and not before.
            _db.AddOriginal(original, Fmt.Now - 8 * 24 * 3600);
            var young = _t.File("Share/Veil originals/b.gif", Gif());
            _db.AddOriginal(young, Fmt.Now - 6 * 24 * 3600);
            Session.Watch!.Purge();
            Assert.False(File.Exists(original));
            Assert.Equal([young], _db.OriginalsBefore(Fmt.Now));

            var refused = new TaskCompletionSource();
            Session.WatchRefused += refused.SetResult;
            // Allowed is read again while watching, so turning it off makes the watcher refuse,
            // raise WatchRefused and leave Session.Watch null.
            allowed = false;
            await refused.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Null(Session.Watch);
        }
        finally { Session.WatchCleaned -= Done; }

        void Done(Result r) => cleaned.TrySetResult(r);
    }

    [Fact]
    public void SettingsPresetsAndHistoryAreKept()
    {
        var s = _db.LoadSettings();
        (s.Level, s.Where, s.WatchKeepDays) = ("Everything", "InPlace", 3);
        _db.SaveSettings(s);
        _db.SavePreset("Mine", "Gps,Author");
        // Preset names ignore case: "mine" replaces "Mine" and takes its spelling, and "OTHER"
        // deletes "Other".
        _db.SavePreset("mine", "Gps");
        _db.SavePreset("Other", "");
        _db.DeletePreset("OTHER");
        var day = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        // The two Share-folder batches a minute apart merge into one row of two files with joined
        // names, while the window batch and the one two days later stay apart; rows come newest
        // first, giving 1, 1, 2.
        foreach (var (ts, source) in new[] { (day, "Share folder"), (day + 60, "Share folder"), (day + 120, "Window"), (day + 2 * 86400, "Share folder") })
            _db.AddBatch(new BatchRow { Ts = ts, Level = "Personal details", Source = source, Files = 1, Cleaned = 1, Names = "x.gif" });
        // The first Db is closed before the second opens, so the checks read what was stored in
        // the file.
        _db.Dispose();

        using var again = new Db();
        var back = again.LoadSettings();
        Assert.Equal(("Everything", "InPlace", 3), (back.Level, back.Where, back.WatchKeepDays));
        // Options.From turns the stored "InPlace" text into Dest.InPlace.
        Assert.Equal(Dest.InPlace, Options.From(back).Where);
        Assert.Equal(Level.Everything, back.PlanFor(back.Level).Level);
        Assert.Equal("mine:Gps", string.Join(";", again.Presets().Select(p => p.Name + ":" + p.Plan)));
        var rows = again.Batches();
        Assert.Equal([1, 1, 2], rows.Select(r => (int)r.Files));
        Assert.Equal("x.gif\nx.gif", rows[2].Names);
        again.ClearHistory();
        Assert.Empty(again.Batches());
    }
}
