namespace Veil.Core;

/// <summary>
/// The choices a person makes.
/// </summary>
public sealed class Options
{
    public Dest Where;
    public string Folder = "";
    public bool KeepDates = true;
    public ExistsKind Exists;
    /// <summary>Maps a target path that exists to what to do and whether to apply that to the rest.</summary>
    public Func<string, (ExistsKind, bool)>? AskExists;

    public const string BesideName = "Veil";

    /// <summary>
    /// A missing or unknown Where falls back to Beside. Exists and AskExists are not carried over
    /// from the settings.
    /// </summary>
    public static Options From(Settings s) => new()
    {
        Where = Enum.TryParse<Dest>(s.Where, out var d) ? d : default,
        Folder = s.Folder,
        KeepDates = s.KeepDates,
    };

    /// <summary>
    /// Folder with an empty path falls through to the Beside subfolder. The source must have a
    /// directory part.
    /// </summary>
    public string TargetFolder(string source) => Where switch
    {
        Dest.Folder when Folder.Length > 0 => Folder,
        Dest.InPlace => Path.GetDirectoryName(source)!,
        _ => Path.Combine(Path.GetDirectoryName(source)!, BesideName),
    };
}

/// <summary>
/// The outcome for one source file, with its report before and, when cleaned, after.
/// </summary>
public sealed class Result
{
    public string Source = "", Why = "";
    public string? Output;
    public Outcome Outcome;
    public Report Before = new();
    public Report? After;
    public List<Field> Remaining = new();
    public int Removed;
}

public enum Dest { Beside, Folder, InPlace }

public enum ExistsKind { Ask, AddNumber, Replace, Skip }

public enum Outcome { Cleaned, Partly, Copied, NothingToDo, Skipped, Failed }
