/*
 * Maps each hidden-copy finding, browser group and close outcome to a resource key plus its format
 * arguments, and the UI turns these into text. Row methods read the flags of a HiddenCopy (parent
 * alive, default profile, parent unknown, elevation, closability) and pick one key by a fixed
 * order of checks. Group methods pick singular or plural wording from a BrowserCopies count.
 * Durations and byte sizes are already formatted through Format when they are passed as arguments.
 * Nothing is stored between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Every user-facing sentence and badge for the hidden-copy findings (the per-row line, the
/// confirmation, the closed/left-alone report on the Home page, the badge on the row's
/// details), in one place, as resource keys with their format arguments.
/// </summary>
public static class HiddenCopyText
{
    public const string Name = "Row_HiddenCopy_Name";
    public const string Orphan = "Row_HiddenCopy_Orphan";
    public const string LiveParent = "Row_HiddenCopy_LiveParent";
    public const string OwnProfile = "Row_HiddenCopy_OwnProfile";
    public const string ParentUnknown = "Row_HiddenCopy_ParentUnknown";
    public const string AdminIdle = "Row_HiddenCopy_AdminIdle";
    public const string InUseTooltip = "Row_HiddenCopy_InUse_Tooltip";
    public const string ConfirmOne = "Row_HiddenCopy_Confirm";
    public const string ConfirmOneAdmin = "Row_HiddenCopy_Confirm_Admin";
    public const string RowSkippedInUse = "Row_HiddenCopy_SkippedInUse";
    public const string RowSkippedChanged = "Row_HiddenCopy_SkippedChanged";
    public const string RowClosed = "Row_HiddenCopy_Closed";
    public const string CalloutOne = "Home_HiddenCopies_One";
    public const string CalloutMany = "Home_HiddenCopies_Many";
    public const string CloseButton = "Home_HiddenCopies_Close";
    public const string Confirm = "Home_HiddenCopies_Confirm";
    public const string ConfirmAdmin = "Home_HiddenCopies_Confirm_Admin";
    public const string ConfirmMixed = "Home_HiddenCopies_Confirm_Mixed";
    public const string ConfirmItemOne = "Home_HiddenCopies_ConfirmItem_One";
    public const string ConfirmItemMany = "Home_HiddenCopies_ConfirmItem_Many";
    public const string ClosedOne = "Home_HiddenCopies_Closed_One";
    public const string ClosedMany = "Home_HiddenCopies_Closed_Many";
    public const string SkippedInUse = "Home_HiddenCopies_SkippedInUse";
    public const string SkippedChanged = "Home_HiddenCopies_SkippedChanged";
    public const string Failed = "Home_HiddenCopies_Failed";
    public const string LeftAloneBadge = "Badge_LeftAlone";

    /// <summary>Keys the UI supplies through its resources.</summary>
    public static IReadOnlyList<string> AllKeys { get; } =
    [
        Name, Orphan, LiveParent, OwnProfile, ParentUnknown, AdminIdle, InUseTooltip,
        ConfirmOne, ConfirmOneAdmin, RowSkippedInUse, RowSkippedChanged, RowClosed,
        CalloutOne, CalloutMany, CloseButton, Confirm, ConfirmAdmin, ConfirmMixed,
        ConfirmItemOne, ConfirmItemMany, ClosedOne, ClosedMany, SkippedInUse, SkippedChanged, Failed
    ];

    /// <summary>
    /// The profile as a name: the copy's profile leaf, cut at the first quote and trimmed.
    /// Null for the default profile or when nothing recognisably names a profile.
    /// </summary>
    public static string? ProfileShown(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // A default-profile copy never shows a profile name, even when it has a leaf.
        var leaf = c.DefaultProfile ? null : c.ProfileLeaf;
        if (leaf is null) return null;
        // Anything from the first double quote onward is dropped. For example, a leaf of `Work" x`
        // gives `Work`, and a leaf with no quote is kept whole before trimming.
        var closing = leaf.IndexOf('"');
        var shown = (closing >= 0 ? leaf[..closing] : leaf).Trim();
        // A leaf that is empty, whitespace or starts with a quote gives null rather than an empty
        // name.
        return shown.Length > 0 ? shown : null;
    }

    /// <summary>
    /// The per-row sentence, by the copy's situation. {0} the parent name ({1} the age) for
    /// a live parent, the age alone otherwise.
    /// </summary>
    public static (string Key, object[] Args) Line(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The age is formatted once and shared by every branch, so each key receives it, either as
        // {1} or as {0}.
        var age = Format.Duration(c.Age);
        // The checks run in priority order, and a live parent wins over every other flag. A
        // missing parent name is passed as an empty string so the {0} slot is always filled.
        if (c.ParentAlive) return (LiveParent, [c.ParentName ?? "", age]);
        if (c.DefaultProfile) return (OwnProfile, [age]);
        // An unknown parent gets the admin-idle wording only when the copy is both elevated and
        // closable. Otherwise it falls back to the plain unknown-parent line.
        if (c.ParentUnknown) return ((c.StartedByAdmin && c.Closable) ? AdminIdle : ParentUnknown, [age]);
        return (Orphan, [age]);
    }

    /// <summary>
    /// The badge for the row's details, or null when the row closes normally and needs none.
    /// </summary>
    public static BadgeSpec? Badge(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The badge exists exactly when OffersClose is false, so a closable row never carries the
        // left-alone badge.
        return OffersClose(c) ? null : new BadgeSpec(LeftAloneBadge, BadgeTone.Info, false);
    }

    /// <summary>
    /// Whether the finding offers a close at all.
    /// </summary>
    public static bool OffersClose(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return c.Closable;
    }

    /// <summary>Whether the row's InUse cell shows its tooltip.</summary>
    public static bool ShowsInUse(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The tooltip needs both conditions, so a copy with no recorded activity, or one that will
        // not become closable, shows none.
        return c.WillBeClosable && c.InUse != InUseReason.None;
    }

    /// <summary>
    /// Which confirmation to ask of the one row, by elevation.
    /// </summary>
    public static string RowConfirmKey(HiddenCopy c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return c.StartedByAdmin ? ConfirmOneAdmin : ConfirmOne;
    }

    /// <summary>
    /// Which confirmation to ask of a group that is about to be closed: the privilege line only
    /// when every copy runs elevated, the mixed line when some do and some don't, and the plain
    /// one otherwise.
    /// </summary>
    public static string ConfirmKey(IEnumerable<HiddenCopy> copies)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // The sequence is materialized once, so it is enumerated a single time for both counts. An
        // empty group has zero elevated copies and gets the plain Confirm key.
        var all = copies.ToList();
        var elevated = all.Count(c => c.StartedByAdmin);
        if (elevated == 0) return Confirm;
        // For example, 3 of 3 elevated gives ConfirmAdmin, while 1 of 3 gives ConfirmMixed.
        return elevated == all.Count ? ConfirmAdmin : ConfirmMixed;
    }

    /// <summary>
    /// The closable group as named on the Home page callout: {0} the count, {1} the browser,
    /// {2} the memory held.
    /// </summary>
    public static (string Key, object[] Args) CalloutLine(BrowserCopies b)
    {
        ArgumentNullException.ThrowIfNull(b);
        // Only a count of exactly 1 uses the singular key, so a count of 0 falls to the plural
        // one.
        return (b.Count == 1 ? CalloutOne : CalloutMany, [b.Count, b.Browser, Format.Bytes(b.Bytes)]);
    }

    /// <summary>The same group, named in the confirmation's itemized list: one line per group.</summary>
    public static (string Key, object[] Args) ConfirmItem(BrowserCopies b)
    {
        ArgumentNullException.ThrowIfNull(b);
        return (b.Count == 1 ? ConfirmItemOne : ConfirmItemMany, [b.Count, b.Browser, Format.Bytes(b.Bytes)]);
    }

    /// <summary>
    /// The outcome sentences, in order: closed first, then what left the list without being
    /// touched (in use / changed before the action) and what failed. Empty results omit their
    /// clause; with nothing at all to report, the closed clause is given with zero.
    /// </summary>
    public static IReadOnlyList<(string Key, object[] Args)> Result(
        int closed, long freedBytes, int inUse, int changed, int failed)
    {
        var lines = new List<(string, object[])>();
        // The closed clause also appears when nothing else happened. With all counts at zero, it
        // yields the plural key with 0 because closed is not 1. If closed is 0 but inUse is 2,
        // only the in-use line is returned.
        if (closed > 0 || (inUse == 0 && changed == 0 && failed == 0)) lines.Add((closed == 1 ? ClosedOne : ClosedMany, [closed, Format.Bytes(freedBytes)]));
        if (inUse > 0) lines.Add((SkippedInUse, [inUse]));
        if (changed > 0) lines.Add((SkippedChanged, [changed]));
        // Lines are always added in this fixed order (closed, in use, changed, failed), so the
        // report reads the same way every time.
        if (failed > 0) lines.Add((Failed, [failed]));
        return lines;
    }
}
