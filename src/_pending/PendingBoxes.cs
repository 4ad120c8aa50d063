// TEMPORARY placeholder.
using Veil.Core;
namespace Veil.Formats;
public sealed class Mp4(string f, bool audio) : Handler { public static bool LooksLike(ReadOnlySpan<byte> h) => false; public override string Format => f; public override FileKind Kind => audio ? FileKind.Audio : FileKind.Video; public override void Read(string p, Report r) => throw new NotImplementedException(); public override void Clean(string s, string t, Plan p) => throw new NotImplementedException(); }
public sealed class Heif(string f) : Handler { public static bool LooksLike(ReadOnlySpan<byte> h) => false; public override string Format => f; public override FileKind Kind => FileKind.Photo; public override void Read(string p, Report r) => throw new NotImplementedException(); public override void Clean(string s, string t, Plan p) => throw new NotImplementedException(); }
