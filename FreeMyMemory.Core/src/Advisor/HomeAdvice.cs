/*
 * Rates how loaded the computer is and works out which open apps could be closed to free memory.
 * StatusOf compares the exact memory percent and the cpu load against fixed thresholds. Advise
 * rates every group through RateAll and keeps the open ones via IsOpen. An optional judge then
 * observes and marks those groups. The open groups are split into freeable ones and the rest, and
 * each side's memory is summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// The single answer Home gives for a snapshot: how the pc feels, what'd free
/// up if something closed, the app it'd free most, and what's open — so the
/// view stops re-deriving any of it.
/// <see cref="TopUsers"/> is the N biggest open apps by memory, whatever
/// their rating — a compact line to show what's loaded. Note it's N groups,
/// not N processes: an app that fronts several exes counts once, members and all.
/// </summary>
public sealed record HomeAdvice(
    PcStatus Status,
    IReadOnlyList<RatedGroup> FreeableGroups,
    long FreeableBytes,
    RatedGroup? BiggestHelper,
    IReadOnlyList<RatedGroup> TopUsers,
    long OpenAppsBytes = 0);

/// <summary>
/// Thresholds (memory ≥90 OR cpu ≥90 → Struggling; else memory ≥70 OR
/// cpu ≥60 → Busy; ties upward) and advice-building — pure over
/// metrics + rates, so the caller injects the rating (tests pass a stub).
/// </summary>
public static class HomeAdvisor
{
    /// <summary>
    /// Percent thresholds, checked with &gt;= so a value exactly on a line counts as the higher
    /// state; memory is compared unrounded.
    /// </summary>
    public const double BusyMemory = 70;
    public const double BusyCpu = 60;
    public const double StrugglingMemory = 90;
    public const double StrugglingCpu = 90;

    public static PcStatus StatusOf(SystemMetrics sys)
    {
        ArgumentNullException.ThrowIfNull(sys);
        var mem = MemoryPercentExact(sys);
        var cpu = sys.CpuPercent;

        // Struggling is tested first and either metric alone can raise the state: memory 75 with
        // cpu 40 gives Busy, memory 50 with cpu 95 gives Struggling, memory 69.9 with cpu 59.9
        // stays Relaxed.
        return mem >= StrugglingMemory || cpu >= StrugglingCpu ? PcStatus.Struggling
             : mem >= BusyMemory || cpu >= BusyCpu ? PcStatus.Busy
             : PcStatus.Relaxed;
    }

    /// <summary>The exact unrounded memory percent; 0 on a zeroed snapshot.</summary>
    public static double MemoryPercentExact(SystemMetrics sys)
    {
        ArgumentNullException.ThrowIfNull(sys);
        // A zero or negative total returns 0 instead of dividing by zero; 6 GiB used of 8 GiB
        // gives 75.0.
        return sys.TotalBytes <= 0 ? 0 : (double)sys.UsedBytes / sys.TotalBytes * 100.0;
    }

    /// <summary>
    /// Builds the advice. FreeableGroups = every group <see cref="IsOpen"/>
    /// that has a visible window, isn't CloseItYourself or in use, doesn't
    /// contain the foreground process, and may be stopped under
    /// <paramref name="level"/> without confirmation, ordered by
    /// TotalPrivateBytes, biggest first; BiggestHelper is the head.
    /// TopUsers = the first <paramref name="topN"/> of all rated groups (any
    /// rating, any level).
    /// OpenAppsBytes = the open groups NOT already counted in
    /// FreeableBytes: one the protection level forbids closing now, one
    /// holding the foreground process, or an in-use one.
    /// A null <paramref name="inUse"/> skips the in-use check.
    /// </summary>
    public static HomeAdvice Advise(
        MetricsSnapshot s,
        Func<AppGroup, RatedItem> rate,
        ProtectionLevel level,
        int foregroundPid,
        int topN = 6,
        IInUseJudge? inUse = null)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(rate);

        var status = StatusOf(s.System);
        var rated = RateAll(s, rate);
        var open = rated.Where(IsOpen).ToList();

        // The judge observes the open groups before they're checked.
        if (inUse is not null)
        {
            try { inUse.Observe(s, open); } catch { /* the observation never outranks the advice */ }

            var now = s.TakenUtc;
            for (var i = 0; i < rated.Count; i++)
            {
                if (!IsOpen(rated[i]))
                    continue;
                InUseReason reason;
                bool busyUnused = false;
                try
                {
                    // IsBusyUnused is only asked when Check reports None, so a group never carries
                    // both an in-use reason and the busy-unused flag.
                    reason = inUse.Check(rated[i], now);
                    if (reason == InUseReason.None && inUse.IsBusyUnused(rated[i], now))
                        busyUnused = true;
                }
                catch
                {
                    // A broken judge must not break Home — and "can't say" is
                    // still "in use": the side that doesn't close.
                    reason = InUseReason.JustSeen;
                }
                // The with-expression replaces the list entry with a new record; groups that
                // aren't open keep their earlier InUse and BusyUnused values.
                rated[i] = rated[i] with { InUse = reason, BusyUnused = busyUnused };
            }
            // Rebuilt because the earlier list still holds the pre-judgement records, whose in-use
            // fields the freeable filter would otherwise read.
            open = rated.Where(IsOpen).ToList();
        }

        // Where keeps rated's order, so freeable is biggest first and its head is the biggest
        // helper. A group is dropped if any member, not only its root, has the foreground pid.
        var freeable = open.Where(r =>
            r.Group.TotalWindows > 0 && !r.CloseItYourself && !r.IsInUse
            && !r.Group.Members.Any(m => m.Id.Pid == foregroundPid)
            && ProtectionPolicy.CanStopNow(r.Rating.Rating, level)
            && !ProtectionPolicy.NeedsConfirmation(r.Rating.Rating)).ToList();

        var freeableKeys = freeable.Select(r => r.Group.Key).ToHashSet();
        // Example: open group A at 500 MB passes the filter and B at 300 MB holds the foreground
        // process, giving FreeableBytes 500 MB and OpenAppsBytes 300 MB.
        var openApps = open.Where(r => !freeableKeys.Contains(r.Group.Key)).Sum(r => r.Group.TotalPrivateBytes);

        // TopUsers reads the whole rated list, groups that aren't open included; a negative topN
        // yields an empty list.
        return new HomeAdvice(
            status,
            freeable,
            FreeableBytes: freeable.Sum(r => r.Group.TotalPrivateBytes),
            BiggestHelper: freeable.Count > 0 ? freeable[0] : null,
            TopUsers: rated.Take(Math.Max(0, topN)).ToList(),
            OpenAppsBytes: openApps);
    }

    /// <summary>
    /// Every app group rated once, with its console host resolved, ordered by
    /// memory, biggest first — the list <see cref="Advise"/>'s freeable filter
    /// and TopUsers head read.
    /// </summary>
    public static List<RatedGroup> RateAll(MetricsSnapshot s, Func<AppGroup, RatedItem> rate)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(rate);

        // Processes is used when it has entries; otherwise the groups' own members are indexed by
        // pid for the host lookup.
        var byPid = ConsoleHosts.ByPid(s.Processes is { Count: > 0 } ps ? ps : s.Groups.SelectMany(g => g.Members));
        // rate runs once per group. The descending sort by TotalPrivateBytes keeps input order for
        // equal sizes.
        return [.. s.Groups.Select(g => new RatedGroup(g, rate(g))
        {
            ConsoleHost = ConsoleHosts.FindHost(g, byPid),
        }).OrderByDescending(r => r.Group.TotalPrivateBytes)];
    }

    /// <summary>
    /// Whether a rated group reads as an open app: it has a visible window or
    /// a console host, and isn't rated Essential or Locked. One place holding
    /// it, so the freeable and open-apps counts can't drift apart.
    /// </summary>
    public static bool IsOpen(RatedGroup r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Needs a visible window or a console host, and rejects Essential and Locked ratings
        // whatever the window state.
        return (r.Group.TotalWindows > 0 || r.IsConsoleHosted)
               && r.Rating.Rating is not (Rating.Essential or Rating.Locked);
    }
}
