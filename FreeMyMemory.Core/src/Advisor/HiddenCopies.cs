/*
 * Scans a metrics snapshot for browser roots that run with launch flags worth noting and have no
 * window anywhere in their process tree, and builds one HiddenCopy per such group. Find runs
 * Detect on each group, then adds the live parent, the profile check and friendly names. It asks
 * the in-use reader only about copies that will be closable. ShowsCallout and Totals then work on
 * the resulting list and count only closable copies. Throws from the name, command-line and in-use
 * delegates are caught and turned into cautious fallbacks.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Hidden browser copies: a browser root that owns no window, whose launch
/// carries flags worth noting, and whose whole process tree has no visible
/// window. Closable copies are offered for closing, per browser, once their
/// combined size crosses the callout threshold.
/// </summary>
public static class HiddenCopies
{
    /// <summary>
    /// The callout pair goes through Threshold, which uses whichever of the two limits is smaller.
    /// </summary>
    public const long CalloutBytes = 1073741824L;
    public const double CalloutPercent = 5d;
    public const long AlertBytes = 2147483648L;
    public const double AlertPercent = 10d;

    /// <summary>How long a copy must have run before it counts as left running.</summary>
    public static readonly TimeSpan MinAge = TimeSpan.FromMinutes(10);

    /// <summary>The longer age required when the copy's parent is unknown.</summary>
    public static readonly TimeSpan AdminMinAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// An unknown parent raises the required age from 10 to 30 minutes.
    /// </summary>
    public static TimeSpan RequiredAge(bool parentUnknown) =>
        parentUnknown ? AdminMinAge : MinAge;

    /// <summary>
    /// One row per hidden browser copy. <paramref name="inUse"/> is asked only
    /// for the copies that will be closable, and <paramref name="name"/> gives
    /// the friendly name shown (a throw or an empty answer falls back to the
    /// exe's file name).
    /// </summary>
    public static IReadOnlyList<HiddenCopy> Find(
        MetricsSnapshot s,
        Func<ProcessIdentity, string?> commandLine,
        BrowserFolders folders,
        Func<ProcessIdentity, IReadOnlyList<ProcessSample>, InUseReason> inUse,
        Func<ProcessSample, string> name)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(commandLine);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(inUse);
        ArgumentNullException.ThrowIfNull(name);
        // A snapshot without flat processes only has its groups; the process
        // list is then rebuilt from their members.
        IReadOnlyList<ProcessSample> processes = s.Processes.Count > 0
            ? s.Processes
            : s.Groups.SelectMany(g => g.Members).ToList();
        // This pid lookup is built from the same process list and is what LiveParentOf searches
        // for the root's parent.
        var byPid = ConsoleHosts.ByPid(processes);
        var copies = new List<HiddenCopy>();
        // Each group gives at most one row, and groups that Detect rejects give none.
        foreach (var g in s.Groups)
        {
            var detected = Detect(g, processes, commandLine, folders);
            // The pattern both rejects a null result and unpacks the launch and tree.
            if (detected is not (var launch, var tree))
            {
                continue;
            }

            var parent = LiveParentOf(g.Root, byPid);
            // If the root appears to start after the snapshot, lived comes out negative and is
            // clamped to zero.
            var lived = s.TakenUtc - g.Root.Id.StartTimeUtc;
            var hidden = new HiddenCopy(
                g, launch.Flags, launch.ProfileDir,
                IsDefaultProfile(launch.ProfileDir, folders),
                parent,
                lived < TimeSpan.Zero ? TimeSpan.Zero : lived,
                tree,
                InUseReason.None,
                SafeName(name, g.Root),
                parent is null ? null : SafeName(name, parent),
                launch.ParentUnknown,
                launch.HasPort);
            if (hidden.WillBeClosable)
            {
                // A reader that threw must read as recent use, not as
                // "safe to close".
                InUseReason reason;
                try { reason = inUse(g.Root.Id, tree); }
                catch (Exception) { reason = InUseReason.JustSeen; }
                // Every row starts with InUseReason.None, and only copies that will be closable
                // get a real reason.
                hidden = hidden with { InUse = reason };
            }
            copies.Add(hidden);
        }
        return copies;
    }

    /// <summary>
    /// The launch and process tree of a windowless browser root whose command
    /// line marks it as a root with flags, or null when the group is not one
    /// (including when its command line could not be read, or any process in
    /// its tree has a visible window).
    /// </summary>
    public static (BrowserLaunch Launch, IReadOnlyList<ProcessSample> Tree)? Detect(
        AppGroup g,
        IReadOnlyList<ProcessSample> processes,
        Func<ProcessIdentity, string?> commandLine,
        BrowserFolders folders)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(commandLine);
        ArgumentNullException.ThrowIfNull(folders);
        // The cheap checks come first, so a non-browser exe or a root that owns windows is
        // rejected without reading its command line.
        if (!BrowserCommandLine.IsBrowser(g.Root.ExeName) || g.TotalWindows > 0)
        {
            return null;
        }

        string? line;
        try
        {
            // A null line is passed to Parse unchanged.
            line = commandLine(g.Root.Id);
        }
        catch (Exception)
        {
            return null;
        }

        var launch = BrowserCommandLine.Parse(g.Root.ExeName, line, folders.Temp);
        // The group must be a root launch with at least one flag set; a Flags value of zero means
        // nothing worth noting.
        if (!launch.IsRoot || launch.Flags == 0)
        {
            return null;
        }

        var tree = TreeOf(g, processes);
        // A visible window on any process in the tree rules the group out, even though the root
        // itself owns none.
        if (tree.Any(p => p.VisibleWindowCount > 0))
        {
            return null;
        }

        return (launch, tree);
    }

    /// <summary>
    /// Keeps only the process from each entry of the tree that InUseTracker builds.
    /// </summary>
    public static IReadOnlyList<ProcessSample> TreeOf(
        AppGroup g, IReadOnlyList<ProcessSample> processes) =>
        InUseTracker.Tree(g, processes).Select(t => t.Process).ToList();

    /// <summary>
    /// The root's parent when it is still running and started no later than
    /// the root; null otherwise.
    /// </summary>
    public static ProcessSample? LiveParentOf(
        ProcessSample root, IReadOnlyDictionary<int, ProcessSample> byPid)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(byPid);
        // A parent pid of zero, or one equal to the root's own pid, means there is no parent to
        // report.
        if (root.ParentPid == 0 || root.ParentPid == root.Id.Pid)
        {
            return null;
        }

        // A process with the parent pid that started after the root cannot be its parent, so it is
        // rejected. A match with the root's own identity is rejected as well.
        if (!byPid.TryGetValue(root.ParentPid, out var parent)
            || parent.Id == root.Id
            || parent.Id.StartTimeUtc > root.Id.StartTimeUtc)
        {
            return null;
        }

        return parent;
    }

    public static bool IsDefaultProfile(string? profileDir, BrowserFolders folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // A missing profile directory, which normalizes to null, counts as the default profile.
        var normalized = BrowserCommandLine.Normalize(profileDir);
        return normalized is null || BrowserCommandLine.IsUnder(normalized, folders.Defaults);
    }

    /// <summary>
    /// Rates a hidden copy as safe to close, unless it is essential or locked.
    /// </summary>
    public static RatedItem AsClosable(RatedItem rated)
    {
        ArgumentNullException.ThrowIfNull(rated);
        // Essential and Locked ratings are kept unchanged, and every other rating becomes Safe.
        return rated.Rating is Rating.Essential or Rating.Locked
            ? rated
            : rated with { Rating = Rating.Safe };
    }

    /// <summary>
    /// The smaller of <paramref name="bytes"/> and <paramref name="percent"/>
    /// of <paramref name="totalBytes"/>; just <paramref name="bytes"/> when the
    /// total is unknown.
    /// </summary>
    public static long Threshold(long totalBytes, long bytes, double percent) =>
        totalBytes <= 0
            ? bytes
            : Math.Min(bytes, (long)(totalBytes * percent / 100d));

    public static bool ShowsCallout(IEnumerable<HiddenCopy> copies, long totalBytes)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // Only closable copies add to the sum, each with its TreeBytes.
        var bytes = copies.Where(c => c.Closable).Sum(c => c.TreeBytes);
        // With a total of 8,000,000,000 bytes, 5 percent is 400,000,000, which is below
        // CalloutBytes, so 400,000,000 closable bytes show the callout. With a total of zero or
        // less, the threshold is CalloutBytes itself. The bytes > 0 test stops an empty list from
        // matching a threshold that rounds down to zero.
        return bytes > 0 && bytes >= Threshold(totalBytes, CalloutBytes, CalloutPercent);
    }

    /// <summary>Closable copies per browser, largest first.</summary>
    public static IReadOnlyList<BrowserCopies> Totals(IEnumerable<HiddenCopy> copies)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // Names that differ only in case fall into one group, which is shown under the first
        // copy's spelling. Groups with equal byte totals are ordered by browser name.
        return copies
            .Where(c => c.Closable)
            .GroupBy(c => c.BrowserName, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new BrowserCopies(g.First().BrowserName, g.Count(), g.Sum(c => c.TreeBytes)))
            .OrderByDescending(b => b.Bytes)
            .ThenBy(b => b.Browser, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// If the name delegate throws or returns null or empty, the exe's file name without its
    /// extension is used instead.
    /// </summary>
    private static string SafeName(Func<ProcessSample, string> name, ProcessSample p)
    {
        try
        {
            var friendly = name(p);
            return !string.IsNullOrEmpty(friendly)
                ? friendly
                : Path.GetFileNameWithoutExtension(p.ExeName);
        }
        catch (Exception)
        {
            return Path.GetFileNameWithoutExtension(p.ExeName);
        }
    }
}
