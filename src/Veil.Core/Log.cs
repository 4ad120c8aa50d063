using System.IO;

namespace Veil.Core;

/// <summary>Logging that cannot crash the thing it is logging about.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Never throws: a full disk or a locked file must not take the program down.</summary>
    public static void Write(string message)
    {
        try
        {
            // Serialises the size check, the delete and the append across threads in this process.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past about 2 MB the log is deleted and started afresh rather than trimmed.
                if (f.Exists && f.Length > 2_000_000)
                    f.Delete();
                File.AppendAllText(Paths.LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
