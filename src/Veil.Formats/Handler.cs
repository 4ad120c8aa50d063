using Veil.Core;

namespace Veil.Formats;

/// <summary>What every format can do.</summary>
public abstract class Handler
{
    /// <summary>Shown on screen and in the log.</summary>
    public abstract string Format { get; }

    public abstract FileKind Kind { get; }

    /// <summary>Read everything we can into the report.</summary>
    public abstract void Read(string path, Report r);

    /// <summary>Write a cleaned copy of <paramref name="source"/> to <paramref name="target"/>.</summary>
    public abstract void Clean(string source, string target, Plan plan);

    /// <summary>Set for formats we can read but not safely write.</summary>
    public virtual string? ViewOnly => null;
    /// <summary>
    /// Editing is off by default; a format must override this to opt in.
    /// </summary>
    public virtual bool CanEdit => false;
}

/// <summary>Formats where the whole file is in memory and cheap to work with.</summary>
public abstract class ByteHandler : Handler
{
    public abstract void Read(byte[] data, Report r);
    public abstract byte[] Clean(byte[] data, Plan plan);

    /// <summary>
    /// The whole file is read into memory first, so this base class suits only formats whose files
    /// are reasonably small.
    /// </summary>
    public override void Read(string path, Report r) => Read(Bin.ReadAll(path), r);

    /// <summary>
    /// The cleaned bytes are built in full before the target is opened, so if Clean throws, the
    /// target is never written.
    /// </summary>
    public override void Clean(string source, string target, Plan plan)
        => File.WriteAllBytes(target, Clean(Bin.ReadAll(source), plan));
}
