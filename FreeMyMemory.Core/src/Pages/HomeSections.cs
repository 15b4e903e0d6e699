/*
 * Sorts rated groups into the Home screen's sections and sums up each one. KindOf picks a section
 * per row from its rating, in-use state and CloseItYourself flag, and from what RowPolicy allows
 * at the protection level. Build applies it after dropping left-out keys, then orders each section
 * and trims it to MaxRows while keeping the full count and byte total. The other methods map a
 * section to its open-state flag in the settings and to its locale keys.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Settings;

namespace FreeMyMemory.Core.Pages;

/// <summary>What one Home section shows: its rows, how many it holds in all, and what the
/// whole of it comes to. <paramref name="Count"/> is the full count, not the number of
/// rows shown.</summary>
public sealed record HomeSection(
    HomeSectionKind Kind,
    IReadOnlyList<RatedGroup> Rows,
    int Count,
    long TotalBytes)
{
    /// <summary>Whether the section holds more than the rows it shows.</summary>
    public bool HasMore => Count > Rows.Count;

    public bool IsEmpty => Count == 0;
}

/// <summary>Which Home section a row belongs in, and what each section shows.</summary>
public static class HomeSections
{
    /// <summary>How many rows a section shows; the rest is what More says.</summary>
    public const int MaxRows = 5;

    /// <summary>The section a row belongs in, going by its rating, whether it is in use,
    /// and what the protection level allows.</summary>
    public static HomeSectionKind KindOf(RatedGroup r, ProtectionLevel level)
    {
        ArgumentNullException.ThrowIfNull(r);

        // Any rating outside these four goes to WindowsNeeds before the in-use test, so such a row
        // lands there even when it is in use.
        if (r.Rating.Rating is not (Rating.Safe or Rating.Optional or Rating.Feature or Rating.Unknown))
        {
            return HomeSectionKind.WindowsNeeds;
        }
        // In use outranks both CheckFirst and CanClose.
        if (r.IsInUse) { return HomeSectionKind.InUse; }

        if (r.CloseItYourself || r.Rating.Rating is (Rating.Feature or Rating.Unknown))
        {
            return HomeSectionKind.CheckFirst;
        }

        // Only Safe or Optional rows without CloseItYourself reach here; they land in CanClose
        // only when RowPolicy lets an app with that rating stop now at this level.
        return (r.CloseItYourself || !RowPolicy.Permissions(r.Rating.Rating, level, ItemKind.AppGroup).CanStopNow)
            ? HomeSectionKind.CheckFirst
            : HomeSectionKind.CanClose;
    }

    /// <summary>Every section in its order, empty ones included, each with its heaviest rows
    /// first, ties broken by group key.</summary>
    public static IReadOnlyList<HomeSection> Build(
        IReadOnlyList<RatedGroup> all,
        IReadOnlySet<string> leaveOut,
        ProtectionLevel level)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(leaveOut);

        // Left-out rows are dropped before grouping, so they add to no count or total; the lookup
        // yields an empty sequence for a kind with no rows.
        var byKind = all.Where(r => !leaveOut.Contains(r.Group.Key)).ToLookup(r => KindOf(r, level));
        // Every kind gets a section, in the order of the enum's underlying values, even when it
        // holds no rows.
        return Enum.GetValues<HomeSectionKind>().Select(kind =>
        {
            var ordered = byKind[kind]
                .OrderByDescending(r => r.Group.TotalPrivateBytes)
                .ThenBy(r => r.Group.Key, StringComparer.Ordinal)
                .ToList();
            // Count and TotalBytes cover every ordered row, not just the shown ones; eight rows
            // give five Rows, Count 8, HasMore true and a MoreCount of 3.
            return new HomeSection(kind, ordered.Take(MaxRows).ToList(),
                ordered.Count, ordered.Sum(r => r.Group.TotalPrivateBytes));
        }).ToList();
    }

    /// <summary>How many rows a section did not show, never fewer than zero.</summary>
    public static int MoreCount(HomeSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        return Math.Max(0, section.Count - section.Rows.Count);
    }

    /// <summary>The count of the Can close section, or zero when there is none.</summary>
    public static int CanCloseCount(IReadOnlyList<HomeSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        // A list without a CanClose section gives 0.
        return sections.FirstOrDefault(x => x.Kind == HomeSectionKind.CanClose)?.Count ?? 0;
    }

    /// <summary>Whether a section is open, read from the settings.</summary>
    public static bool IsOpen(AppSettings s, HomeSectionKind kind)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The default arm covers WindowsNeeds and any other value.
        return kind switch
        {
            HomeSectionKind.CanClose => s.HomeCanCloseOpen,
            HomeSectionKind.InUse => s.HomeInUseOpen,
            HomeSectionKind.CheckFirst => s.HomeCheckFirstOpen,
            _ => s.HomeWindowsNeedsOpen,
        };
    }

    /// <summary>Settings with one section's open state set.</summary>
    public static AppSettings WithOpen(AppSettings s, HomeSectionKind kind, bool open)
    {
        ArgumentNullException.ThrowIfNull(s);
        return kind switch
        {
            HomeSectionKind.CanClose => s with { HomeCanCloseOpen = open },
            HomeSectionKind.InUse => s with { HomeInUseOpen = open },
            HomeSectionKind.CheckFirst => s with { HomeCheckFirstOpen = open },
            _ => s with { HomeWindowsNeedsOpen = open },
        };
    }

    /// <summary>The locale key of the section's heading, built from the name of its
    /// <see cref="HomeSectionKind"/>.</summary>
    public static string TitleKey(HomeSectionKind kind) => "Home_Section_" + kind;

    /// <summary>The locale key of the More line, singular for one row.</summary>
    public static string MoreKey(int more) => more == 1 ? "Home_Section_More_One" : "Home_Section_More";

    /// <summary>The locale key of the section's count, singular for one row.</summary>
    public static string CountKey(int count) => count == 1 ? "Home_Section_Count_One" : "Home_Section_Count_Many";
}
