/*
 * Compares two names a character or a digit run at a time, walking both strings with separate
 * indexes because digit runs of different lengths can still compare equal.
 */
namespace DalmeTia.Infrastructure.Services;

/// <summary>
/// 资源管理器式的自然顺序：数字段按数值比较（"a2" 在 "a10" 之前），其余字符不区分大小写。
/// </summary>
public static class NaturalNameComparer
{
    public static int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int startX = i, startY = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;

                // Leading zeros don't change the value, so "007" and "7" compare by length last.
                var digitsX = x.AsSpan(startX, i - startX).TrimStart('0');
                var digitsY = y.AsSpan(startY, j - startY).TrimStart('0');
                // Once leading zeros are gone, more digits means a larger number: "a2" against
                // "a10" compares "2" with "10", lengths 1 and 2, so "a2" comes first.
                if (digitsX.Length != digitsY.Length) return digitsX.Length.CompareTo(digitsY.Length);
                var byValue = digitsX.SequenceCompareTo(digitsY);
                if (byValue != 0) return Math.Sign(byValue);
                if (i - startX != j - startY) return (i - startX).CompareTo(j - startY);
                continue;
            }

            var byChar = string.Compare(x, i, y, j, 1, StringComparison.OrdinalIgnoreCase);
            if (byChar != 0) return byChar;
            i++;
            j++;
        }

        // The two indexes may stop at different places; the name with less left over sorts first,
        // so "ab" comes before "abc".
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
