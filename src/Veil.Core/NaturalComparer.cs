/*
 * Orders strings for natural sorting by splitting both into alternating runs of ASCII digits and
 * non-digits and comparing run by run. Digit runs compare by numeric length and then digit by
 * digit, so they never overflow. Text runs compare case-insensitively. Strings equal under those
 * rules fall back to an ordinal comparison.
 */
namespace Veil.Core;

/// <summary>
/// Compares file names the way a person reads them: series-08.jpg before series-09.jpg,
/// and noon-peak-6S59 before noon-peak-49. Digit runs are compared as numbers.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // The same reference, including two nulls, is equal; otherwise null sorts first.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // A digit run is compared numerically only when both strings have one at this
            // position; otherwise both sides take a non-digit run.
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int ia = i, jb = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;

                // Skip leading zeros.
                int x = ia, y = jb;
                while (x < i - 1 && a[x] == '0') x++;
                while (y < j - 1 && b[y] == '0') y++;

                // The zero-skipping stops one short of the run's end, so "000" keeps a single "0".
                // With leading zeros gone, a shorter run is the smaller number: "9" (length 1)
                // sorts before "10" (length 2).
                int lenA = i - x, lenB = j - y;
                if (lenA != lenB) return lenA < lenB ? -1 : 1;
                int c = string.CompareOrdinal(a, x, b, y, lenA);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            else
            {
                int ia = i, jb = j;
                while (i < a.Length && !char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && !char.IsAsciiDigit(b[j])) j++;

                // Case is ignored here, so "Photo" and "photo" tie at this step.
                int c = a.AsSpan(ia, i - ia).CompareTo(b.AsSpan(jb, j - jb),
                                                       StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c < 0 ? -1 : 1;
            }
        }

        // When one string runs out first, the shorter one (a prefix by these rules) sorts first.
        if (i < a.Length) return 1;
        if (j < b.Length) return -1;
        // Tie-break for strings that are equal as numbers and text: "007" and "7" both reduce to
        // "7", and ordinally '0' < '7' puts "007" first.
        return string.CompareOrdinal(a, b);
    }
}
