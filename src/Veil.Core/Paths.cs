using System.IO;

namespace Veil.Core;

public static class Paths
{
    /// <summary>Command-line override, for the test suite: several instances can
    /// then share a machine without sharing settings, queued work or the
    /// single-instance pipe.</summary>
    private static string? _override;

    public static string DataDir
    {
        get
        {
            // Three ways to find the data, in priority order: the command
            // line (Init, for the app and tests), the VEIL_DATA_DIR
            // environment variable, then Veil under local application data.
            if (_override is { } o)
                return o;
            if (Environment.GetEnvironmentVariable("VEIL_DATA_DIR") is { Length: > 0 } env)
                return env;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Veil");
        }
    }
    /// <summary>
    /// True for either override, which are the same two sources DataDir consults first.
    /// </summary>
    public static bool Overridden => _override != null ||
        Environment.GetEnvironmentVariable("VEIL_DATA_DIR") is { Length: > 0 };
    /// <summary>Call once at startup, before anything else reads a path.</summary>
    public static void Init(string[] args)
    {
        // Only the first "--data" counts. A missing or empty value after it is ignored, and the
        // default stays.
        var i = Array.IndexOf(args, "--data");
        if (i >= 0 && i + 1 < args.Length && args[i + 1] is { Length: > 0 } d) _override = d;
    }
    public static string DbFile => Path.Combine(DataDir, "veil.db");
    public static string LogFile => Path.Combine(DataDir, "veil.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>
    /// "Local\\" scopes the name to the session. Sixteen hex digits are the first 8 bytes of the
    /// hash.
    /// </summary>
    public static string Kernel(string name) => "Local\\Veil." + name +
        // Unique to the data directory, so naming it needs no normalising:
        // "D" and "d" are the same directory and the same hash. An override
        // only: the default data directory stays on the plain names.
        // String hashes differ from process to process, so the hash is SHA-256's.
        (Overridden ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(DataDir).ToUpperInvariant())))[..16] : "");
    public static string InboxDir => Path.Combine(DataDir, "Inbox");
    public static string TempDir => Path.Combine(DataDir, "Temp");

    /// <summary>A path under the temp directory. The file is not created.</summary>
    public static string NewTemp(string extension)
    {
        // Created on every call, so a Temp folder removed in the meantime does not break the
        // caller.
        Directory.CreateDirectory(TempDir);
        // The "N" form is 32 hex digits with no dashes, so two temps never collide by name.
        return Path.Combine(TempDir, Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>Sweep the temp directory of leftovers older than an hour.</summary>
    public static void ClearTemp()
    {
        try
        {
            if (!Directory.Exists(TempDir)) return;
            // Each file is caught on its own, so one locked file does not end the sweep. The outer
            // catches cover the listing itself.
            foreach (var f in Directory.GetFiles(TempDir))
                try { if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1)) File.Delete(f); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
