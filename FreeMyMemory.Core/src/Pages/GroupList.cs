/*
 * Turns app groups into the rows of one pane of the Apps list. Select walks the groups once. It
 * keeps those that belong on the requested pane and match the search, labels each through the
 * caller's function, and attaches live context and any hidden copy found by group key. It can then
 * tell same-named rows apart before sorting with Comparer. Label yields the name and description
 * that Matches searches and Comparer sorts on. TellApart leaves the clash rules to SameNames and
 * only appends its text to each row's context line.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Pages;

/// <summary>What a listed row carries: its group, its finished label, its line about what it
/// is running as, the hidden copy it left behind, why it is in use, and whether it is busy
/// without being used.</summary>
public sealed record ListedGroup(
    AppGroup Group,
    GroupLabel Label,
    string? LiveContext)
{
    /// <summary>The hidden copy it left behind, or none.</summary>
    public HiddenCopy? Copy { get; init; }

    /// <summary>
    /// Why the row is in use, or None.
    /// </summary>
    public InUseReason InUse { get; init; } = InUseReason.None;

    /// <summary>
    /// Whether the row is busy although nothing is using it.
    /// </summary>
    public bool BusyUnused { get; init; }
}

/// <summary>
/// The Apps screen's queries: which rows are shown, what a row is called, and in what order.
/// </summary>
public static class GroupList
{
    /// <summary>What a row shows as its name and description: the name comes from the display
    /// names for the catalog entry of the root's executable, the description from that
    /// catalog entry, none when the catalog has no entry.</summary>
    public static GroupLabel Label(AppGroup g, Catalog catalog, DisplayNames names)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(names);

        // The entry is null when the catalog does not know the executable; For still receives the
        // path and executable name, and the description is then null.
        var entry = catalog.FindProcess(g.Root.ExeName);
        return new GroupLabel(
            names.For(entry, g.Root.Path, g.Root.ExeName),
            entry?.Description);
    }

    /// <summary>Whether a group belongs on one pane: the windowed pane takes groups with a
    /// visible window, the other pane everything else, so one group never shows on both.</summary>
    public static bool BelongsOn(AppGroup g, bool windowed)
        => windowed ? g.TotalWindows > 0 : g.TotalWindows == 0;

    /// <summary>
    /// Whether a group matches the search box: by its name, by its description, by the root's
    /// executable, and by the executable of any of its members. An empty search matches all.
    /// </summary>
    public static bool Matches(AppGroup g, GroupLabel label, string? search)
    {
        // Trimming comes before the emptiness check, so a search of only spaces matches every
        // group; " chrome " searches for "chrome", ignoring case under the current culture.
        var s = search?.Trim();
        if (string.IsNullOrEmpty(s)) { return true; }
        // A null text never hits, so a row without a description can still match by name or
        // executable.
        bool Hit(string? text) => text is not null
            && text.Contains(s, StringComparison.CurrentCultureIgnoreCase);

        // Members are scanned only when the name, description and root executable all miss.
        return Hit(label.Name)
            || Hit(label.Description)
            || Hit(g.Root.ExeName)
            || g.Members.Any(m => Hit(m.ExeName));
    }

    /// <summary>The groups that belong on one pane, filtered by the query, labelled, in order.
    /// <paramref name="copies"/> holds the hidden copies by group key. When
    /// <paramref name="nowUtc"/> is given, rows with the same name are told apart.</summary>
    public static IReadOnlyList<ListedGroup> Select(
        IEnumerable<AppGroup> groups,
        bool windowed,
        GroupQuery query,
        Func<AppGroup, GroupLabel> label,
        Func<AppGroup, string?>? liveContext = null,
        IReadOnlyDictionary<string, HiddenCopy>? copies = null,
        DateTime? nowUtc = null,
        TimeZoneInfo? zone = null,
        Func<string, string>? text = null)
    {
        // The text function is needed only for telling rows apart, so it is required only when
        // nowUtc is given, and it is checked before any label call runs.
        if (nowUtc.HasValue) { ArgumentNullException.ThrowIfNull(text); }
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(label);

        var rows = new List<ListedGroup>();
        foreach (var g in groups)
        {
            // The pane test comes first, so label is invoked only for groups that belong on this
            // pane.
            if (!BelongsOn(g, windowed)) { continue; }
            var groupLabel = label(g);
            if (!Matches(g, groupLabel, query.Search)) { continue; }

            // With no copies map, or no entry for the key, the row's Copy is null.
            var copy = copies is not null && copies.TryGetValue(g.Key, out var held)
                ? held
                : null;
            // InUse and BusyUnused keep their defaults, None and false; this method never sets
            // them.
            rows.Add(new ListedGroup(g, groupLabel, liveContext is null ? null : liveContext(g))
            {
                Copy = copy,
            });
        }

        // Telling apart runs on the filtered rows, so only names that clash within this pane and
        // search get extra text.
        if (nowUtc.HasValue) { rows = TellApart(rows, nowUtc.Value, text!, zone); }

        // List.Sort is not stable, but Comparer ends on the ordinal group key, so rows with
        // distinct keys always come out in one fixed order.
        rows.Sort(Comparer(query));
        return rows;
    }

    /// <summary>Rows with the same name told apart: what tells each apart is appended to its
    /// live context line.</summary>
    public static List<ListedGroup> TellApart(
        IReadOnlyList<ListedGroup> rows, DateTime nowUtc,
        Func<string, string> text, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Each row is described by key, name, whether it has a window and the root's start time;
        // the result maps a group key to the extra text for rows that need one.
        var extra = SameNames.Disambiguate(
            rows.Select(r => new NameRow(
                r.Group.Key, r.Label.Name,
                r.Group.TotalWindows > 0, r.Group.Root.Id.StartTimeUtc)),
            nowUtc, text, zone);

        var placed = new List<ListedGroup>(rows.Count);
        foreach (var r in rows)
        {
            if (!extra.TryGetValue(r.Group.Key, out var more)) { placed.Add(r); continue; }

            var line = r.LiveContext;
            // With a context "A" and extra text "B" the line becomes "A · B"; a null or empty
            // context becomes just "B". Rows not in the map are kept unchanged.
            placed.Add(r with
            {
                LiveContext = line is { Length: > 0 }
                    ? string.Concat(line, " · ", more)
                    : more,
            });
        }
        return placed;
    }

    /// <summary>Comparison of two rows by the query's sort column, ascending or descending,
    /// ties broken by name and then by group key so the order stays stable.</summary>
    public static Comparison<ListedGroup> Comparer(GroupQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The sign flips only the chosen column; the name and key tie-breaks below stay ascending.
        // Sorting by memory descending, 300 MB against 200 MB gives 1 × -1 = -1, so the larger row
        // comes first.
        var sign = query.Descending ? -1 : 1;

        return (a, b) =>
        {
            // A sort value not listed gives 0, so rows fall through to name order.
            var c = query.Sort switch
            {
                GroupSortColumn.Name =>
                    string.Compare(a.Label.Name, b.Label.Name, StringComparison.CurrentCultureIgnoreCase),
                GroupSortColumn.Memory =>
                    a.Group.TotalPrivateBytes.CompareTo(b.Group.TotalPrivateBytes),
                GroupSortColumn.Cpu =>
                    Num(a.Group.TotalCpuPercent).CompareTo(Num(b.Group.TotalCpuPercent)),
                GroupSortColumn.Disk =>
                    Num(a.Group.TotalDiskBytesPerSec).CompareTo(Num(b.Group.TotalDiskBytesPerSec)),
                GroupSortColumn.Gpu =>
                    Num(a.Group.TotalGpuPercent).CompareTo(Num(b.Group.TotalGpuPercent)),
                _ => 0,
            };
            c *= sign;
            if (c != 0) { return c; }

            c = string.Compare(a.Label.Name, b.Label.Name, StringComparison.CurrentCultureIgnoreCase);
            return c != 0 ? c : string.CompareOrdinal(a.Group.Key, b.Group.Key);
        };
    }

    /// <summary>The members a row's expansion shows, heaviest first, ties broken by pid.</summary>
    public static IReadOnlyList<ProcessSample> MembersInOrder(AppGroup g)
    {
        ArgumentNullException.ThrowIfNull(g);
        // Pid breaks ties between members with equal private bytes, so the expansion's order is
        // deterministic.
        return g.Members.OrderByDescending(m => m.PrivateBytes).ThenBy(m => m.Id.Pid).ToList();
    }

    /// <summary>
    /// NaN and infinite readings count as 0, so they sort alongside idle rows rather than at either
    /// end.
    /// </summary>
    private static double Num(double v) => double.IsFinite(v) ? v : 0.0;
}
