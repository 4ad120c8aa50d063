// TEMPORARY placeholder.
using Veil.Core;
namespace Veil.Formats;
public sealed class Office(string what) : Handler { public static bool LooksLike(ReadOnlySpan<byte> h) => false; public override string Format => what; public override FileKind Kind => FileKind.Document; public override void Read(string p, Report r) => throw new NotImplementedException(); public override void Clean(string s, string t, Plan p) => throw new NotImplementedException(); }
