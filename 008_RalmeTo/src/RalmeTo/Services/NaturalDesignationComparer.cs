/*
 * Orders designations numerically when both are plain unsigned integers, otherwise by
 * case-insensitive ordinal; null counts as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeTo.Services;

internal sealed class NaturalDesignationComparer : IComparer<string>
{
    internal static NaturalDesignationComparer Instance { get; } = new();

    public int Compare(string? left, string? right)
    {
        left ??= string.Empty;
        right ??= string.Empty;
        // NumberStyles.None admits digits only, so "9" sorts before "10"; equal values such as
        // "07" and "7" fall to the ordinal compare, where "07" comes first.
        if (ulong.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber)
            && ulong.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber))
        {
            var numeric = leftNumber.CompareTo(rightNumber);
            if (numeric != 0)
            {
                return numeric;
            }
        }

        return StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }
}
