// TEMPORARY placeholder.
using Veil.Core;
namespace Veil.Formats;
public sealed class Pdf : Handler { public static bool LooksLike(ReadOnlySpan<byte> h) => false; public override string Format => "PDF"; public override FileKind Kind => FileKind.Document; public override void Read(string p, Report r) => throw new NotImplementedException(); public override void Clean(string s, string t, Plan p) => throw new NotImplementedException(); }
