/*
 * Finds a colour profile's readable name from its description tag, decoding the older text form or
 * the UTF-16 one, else a generic label.
 */
using System;
using System.Text;

namespace Veil.Formats;

/// <summary>
/// The colour profile that says how a picture's colours are meant to be displayed.
/// </summary>
public static class Icc
    {
    public static string Name(ReadOnlySpan<byte> p)
        {
        try
            {
            if (p.Length < 132) return "Colour profile";
            int n = (int)Bin.U32(p, 128);
            // Tag entries are 12 bytes from offset 132; the loop also stops before an entry would
            // pass the end.
            for (int i = 0; i < n && 132 + (i * 12) + 12 <= p.Length; i++)
                {
                if (!Bin.StartsWith(p, 132 + (i * 12), "desc")) continue;
                int o = (int)Bin.U32(p, 136 + (i * 12));
                int len = (int)Bin.U32(p, 140 + (i * 12));
                // A description outside the profile or shorter than its header ends the search.
                if (o + len > p.Length || len < 12) break;
                ReadOnlySpan<byte> t = p.Slice(o, len);
                if (Bin.StartsWith(t, 0, "desc")) // the old V2 text form
                    return Bin.Text(t.Slice(12, Math.Min((int)Bin.U32(t, 8), t.Length - 12)));
                if (Bin.StartsWith(t, 0, "mluc") && t.Length >= 28) // the V4 one, UTF-16
                    {
                    // Only the first language record is read.
                    int textLength = (int)Bin.U32(t, 20);
                    int textStart = (int)Bin.U32(t, 24);
                    if (textStart + textLength <= t.Length)
                        return Encoding.BigEndianUnicode.GetString(t.Slice(textStart, textLength)).TrimEnd('\0');
                    }
                }
            }
        catch (ArgumentOutOfRangeException) { }
        // Also reached when a slice goes out of range.
        return "Colour profile";
        }
    }
