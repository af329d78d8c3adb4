/*
 * Formats byte counts with 1024-based units and Austrian German number formatting, optionally
 * prefixed with "~" for estimated sizes.
 */
using System;
using System.Linq;

namespace FileAgent.Core;

public static class SizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    public static string Format(long bytes, bool approximate = false)
    {
        var safeBytes = Math.Max(0, bytes);
        var value = (double)safeBytes;
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < Units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Example: 1,572,864 bytes divide down to 1.5 MB, which is below 10, so two decimals give
        // "1,50 MB".
        var format = unitIndex == 0 ? "0" : value >= 100 ? "0" : value >= 10 ? "0.0" : "0.00";
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-AT");
        return (approximate ? "~" : string.Empty) + value.ToString(format, culture) + " " + Units[unitIndex];
    }
}
