/*
 * Keeps Veil's settings, presets, run history and list of kept originals in one SQLite file,
 * opened in the constructor and held open until Dispose. Every statement goes through Exec or
 * Query, which take one lock so that the single connection runs commands one at a time, and which
 * bind values as named parameters. Settings are stored as one JSON row under the key 'settings'
 * and cached after the first load or save. History rows are built by BatchReport.Row and written
 * by AddBatch, which merges share-folder runs into one row per local day and level.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Veil.Core;

/// <summary>
/// Stored as JSON under its property names, so renaming a property makes an older saved value
/// unreadable and its initializer default is used instead.
/// </summary>
public sealed class Settings
{
    public string Theme { get; set; } = "system";
    public string Level { get; set; } = "Personal";
    public string Custom { get; set; } = "";
    public bool Music { get; set; }
    public string Where { get; set; } = "Beside";
    public string Folder { get; set; } = "";
    public bool KeepDates { get; set; } = true;
    public bool Subfolders { get; set; } = true;
    public bool NamesInHistory { get; set; }
    public string SendToLevel { get; set; } = "Ask";  // what to do when files are sent from Explorer
    public string WatchFolder { get; set; } = "";
    public string WatchLevel { get; set; } = "Personal";
    public int WatchKeepDays { get; set; } = 7;
    public bool WatchOn { get; set; }
    public bool Toasts { get; set; } = true;
    public string LastOutputFolder { get; set; } = "";

    /// <summary>The level wins when it is one of the three; anything else takes the custom plan.</summary>
    public Plan PlanFor(string level) =>
        Enum.TryParse<Level>(level, out var l) && l is Veil.Core.Level.Personal or Veil.Core.Level.Everything or Veil.Core.Level.Location
            ? Plan.For(l) : Plan.Load(Custom.Length > 0 ? Custom : Plan.For(Veil.Core.Level.Personal).Save());
}

/// <summary>
/// Preset names are compared case-insensitively by the presets table's NOCASE collation, so "Mine"
/// and "mine" are the same preset.
/// </summary>
public sealed class Preset { public string Name = ""; public string Plan = ""; }

/// <summary>One line in the history — what a run was, and what came of it.</summary>
public sealed class BatchRow
{
    /// <summary>
    /// These are long because the columns are read back with GetInt64.
    /// </summary>
    public long Id, Ts, Files, Cleaned, Skipped, WithLocation, FieldsRemoved;
    public string Level = "", Source = "", Names = "";
}

/// <summary>
/// Veil's working data: the settings Veil remembered from last time, the presets,
/// the History of what was cleaned and the kept originals. One small file, opened while the app runs.
/// Created when first opened.
/// </summary>
public sealed class Db : IDisposable
{
    readonly SqliteConnection _c;
    /// <summary>
    /// This is null until the first LoadSettings or SaveSettings, and after that it is returned as
    /// is.
    /// </summary>
    Settings? _settings;
    /// <summary>
    /// Exec and Query both lock on this, because the one connection must not run two commands at
    /// once.
    /// </summary>
    readonly object _gate = new();

    public Db()
    {
        // The data folder must exist first, because opening creates the database file but not its
        // folder.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // busy_timeout makes a locked database wait up to 5000 ms instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // batches are what a run was; originals are the copies Veil kept so a removal can be undone
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS presets (name TEXT PRIMARY KEY COLLATE NOCASE, plan TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS batches (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, level TEXT NOT NULL, source TEXT NOT NULL, files INTEGER NOT NULL,
                cleaned INTEGER NOT NULL, skipped INTEGER NOT NULL, with_location INTEGER NOT NULL, fields_removed INTEGER NOT NULL, names TEXT NOT NULL DEFAULT '', day TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS originals (path TEXT PRIMARY KEY, ts INTEGER NOT NULL);
            """);
    }

    public void Dispose() => _c.Dispose();

    void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var cmd = _c.CreateCommand(); cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The reader is drained into a list while the lock is held, so no open reader outlives the
    /// lock.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var cmd = _c.CreateCommand(); cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(map(r));
            return list;
        }
    }

    public Settings LoadSettings()
    {
        // Callers get the shared cached object, so any change they make to it is seen by later
        // loads even before SaveSettings.
        if (_settings != null) return _settings;
        var json = Query("SELECT value FROM state WHERE key='settings'", r => r.GetString(0)).FirstOrDefault();
        // A missing row, a stored JSON null or damaged JSON all give default settings. A damaged
        // row stays in the table until the next save overwrites it.
        try { _settings = json != null ? JsonSerializer.Deserialize<Settings>(json) ?? new() : new(); }
        catch (JsonException) { _settings = new(); }
        return _settings;
    }

    public void SaveSettings(Settings s)
    {
        _settings = s;
        // The upsert keeps exactly one 'settings' row.
        Exec("""
            INSERT INTO state (key, value) VALUES ('settings', $v)
            ON CONFLICT(key) DO UPDATE SET value=$v
            """, ("$v", JsonSerializer.Serialize(s)));
    }

    /// <summary>
    /// Ordering uses the column's NOCASE collation, so names sort without regard to case.
    /// </summary>
    public List<Preset> Presets() => Query("SELECT name, plan FROM presets ORDER BY name", r => new Preset
    { Name = r.GetString(0), Plan = r.GetString(1) });

    /// <summary>
    /// Because of NOCASE, saving "mine" over an existing "Mine" replaces its plan and also takes
    /// the new spelling of the name.
    /// </summary>
    public void SavePreset(string name, string plan) =>
        Exec("""
            INSERT INTO presets (name, plan) VALUES ($n, $p)
            ON CONFLICT(name) DO UPDATE SET plan=$p, name=$n
            """, ("$n", name), ("$p", plan));

    public void DeletePreset(string name) => Exec("DELETE FROM presets WHERE name=$n", ("$n", name));

    // ---------------------------------------------------------------- history

    static BatchRow Row(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Ts = r.GetInt64(1), Level = r.GetString(2), Source = r.GetString(3),
        Files = r.GetInt64(4), Cleaned = r.GetInt64(5), Skipped = r.GetInt64(6),
        WithLocation = r.GetInt64(7), FieldsRemoved = r.GetInt64(8), Names = r.GetString(9),
    };

    public List<BatchRow> Batches(int limit = 500) => Query("""
        SELECT id, ts, level, source, files, cleaned, skipped, with_location, fields_removed, names
        FROM batches ORDER BY ts DESC, id DESC LIMIT $n
        """, Row, ("$n", limit));

    /// <summary>
    /// Rows from sources other than "Share folder" get an empty day, skip the lookup and are always
    /// inserted as new rows.
    /// </summary>
    public void AddBatch(BatchRow b)
    {
        // runs from the share folder are added into one row per local day and level
        var day = b.Source == "Share folder" ? Fmt.Local(b.Ts).ToString("yyyy-MM-dd") + "|" + b.Level : "";
        // The key is the local date followed by "|Level", so two share-folder runs on one day at
        // Personal both find the same row.
        var today = day.Length > 0
            ? Query("SELECT id FROM batches WHERE day=$d", r => r.GetInt64(0), ("$d", day)).FirstOrDefault()
            : 0;
        // Counts are added to the existing row, for example 3 files plus 2 gives 5. The ts moves
        // to the latest run, and new names go after a newline, with the whole list cut at 20000
        // characters.
        if (today > 0)
        {
            Exec("""
                UPDATE batches SET ts=$t, files=files+$f, cleaned=cleaned+$c, skipped=skipped+$s,
                    with_location=with_location+$l, fields_removed=fields_removed+$r,
                    names=substr(names || $n, 1, 20000) WHERE id=$i
                """, ("$t", b.Ts), ("$f", b.Files), ("$c", b.Cleaned), ("$s", b.Skipped),
                ("$l", b.WithLocation), ("$r", b.FieldsRemoved), ("$n", b.Names.Length > 0 ? "\n" + b.Names : ""),
                ("$i", today));
            return;
        }
        // The day is stored so that later share-folder runs on the same day and level find this
        // row.
        Exec("""
            INSERT INTO batches (ts, level, source, files, cleaned, skipped, with_location, fields_removed, names, day)
            VALUES ($t, $v, $o, $f, $c, $s, $l, $r, $n, $d)
            """,
            ("$t", b.Ts), ("$v", b.Level), ("$o", b.Source), ("$f", b.Files), ("$c", b.Cleaned),
            ("$s", b.Skipped), ("$l", b.WithLocation), ("$r", b.FieldsRemoved), ("$n", b.Names), ("$d", day));
    }

    /// <summary>
    /// Only the history is cleared. Settings, presets and the originals list stay.
    /// </summary>
    public void ClearHistory() => Exec("DELETE FROM batches");

    // ---------------------------------------------------------------- originals

    /// <summary>The original of a file Veil cleaned is kept so the removal can be undone.</summary>
    public void AddOriginal(string path, long ts) =>
        Exec("INSERT OR REPLACE INTO originals (path, ts) VALUES ($p, $t)", ("$p", path), ("$t", ts));

    /// <summary>The kept originals older than <paramref name="ts"/>.</summary>
    public List<string> OriginalsBefore(long ts) =>
        Query("SELECT path FROM originals WHERE ts < $t", r => r.GetString(0), ("$t", ts));

    /// <summary>
    /// Only the record is removed. The file at that path is not touched here.
    /// </summary>
    public void ForgetOriginal(string path) => Exec("DELETE FROM originals WHERE path=$p", ("$p", path));
}
