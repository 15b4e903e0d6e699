/*
 * Returns the highest runtime major version in the notes that is above the running one, or null
 * when none appears.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FreeMyMemory.Core.Updates;

public static class RuntimeNeed
{
    public static int? NewerMajor(string notes, int runningMajor)
    {
        // Escapes the template, then replaces the escaped placeholder with a digit capture group.
        string pattern = Regex.Escape(ReleaseTag.RuntimeNameTemplate)
            .Replace(Regex.Escape("{major}"), @"([0-9]+)", StringComparison.Ordinal);
        int? best = null;
        foreach (Match match in Regex.Matches(notes, pattern, RegexOptions.CultureInvariant))
        {
            // Digit runs too long for int fail to parse and are skipped.
            if (int.TryParse(match.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out int major) && major > runningMajor
                && (best is not { } found || major > found))
            {
                best = major;
            }
        }
        return best;
    }
}
