// TEMPORARY placeholder.
using Veil.Core;
namespace Veil.Formats;
public static class Iptc { public static void Read(byte[] b, Report r) => throw new NotImplementedException(); public static byte[]? Filter(byte[] b, Plan p) => throw new NotImplementedException(); }
