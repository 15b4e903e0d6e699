/*
 * Feeds UsualMemory from the background worker's snapshots. Each call checks the enabled and
 * watching switches, then throttles to one sample a minute by the snapshot's own time. It records
 * every windowed group except the one holding this process, keyed by the group's root image and
 * valued at its total private bytes, on the sample's local date.
 */
using System;
using System.Linq;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// The only thing that feeds the memory. It runs on the
/// background sampling worker, NOT on the window's timer, and nothing
/// here reads the window's last snapshot for timing. One collection per
/// minute keeps a week to ~10k histogram increments.
///
/// This pipeline's OWN process is skipped, not because it is noise but
/// because it paints its own small numbers: a CI run that leaves it
/// first places its ~30 MB into 30 one-minute buckets and makes any real
/// image read as abnormal. Everyone else is recorded, SYSTEM ones
/// included: Explorer, the shell and a remote-access host are as normal
/// on one computer as they are abnormal on another, and a hard-coded
/// list would be guessing about other people's software.
/// </summary>
public sealed class UsualWatch
{
    /// <summary>
    /// How often a sample is taken: one minute, so a week is ~10k
    /// increments at most.
    /// </summary>
    public static readonly TimeSpan SampleEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// One second of slack for the timer and the QPC clock.
    /// </summary>
    private static readonly TimeSpan Slack = TimeSpan.FromSeconds(1);

    private readonly UsualMemory _memory;
    private readonly Func<bool> _watching;
    private readonly Func<bool> _enabled;
    private readonly int _ownPid;
    private readonly Func<DateTime, DateOnly> _localDate;
    /// <summary>
    /// The time of the last recorded sample. A snapshot dated earlier than it passes the throttle,
    /// so a clock set back never stalls sampling.
    /// </summary>
    private DateTime? _last;

    /// <param name="localDate">The local calendar day of a UTC sample. Injectable so the midnight rule is tested on the sample's own instant rather than on the machine's clock.</param>
    public UsualWatch(UsualMemory memory, Func<bool> watching, Func<bool> enabled, int? ownPid = null, Func<DateTime, DateOnly>? localDate = null)
    {
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        _watching = watching ?? throw new ArgumentNullException(nameof(watching));
        _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        _ownPid = ownPid ?? Environment.ProcessId;
        // The default converts with the machine's time zone at each call, so a sample just after
        // local midnight counts on the new day.
        _localDate = localDate ?? (utc => DateOnly.FromDateTime(utc.ToLocalTime()));
    }

    /// <summary>Record one sample if sampling is on and it is time.</summary>
    public void Observe(MetricsSnapshot snapshot)
    {
        try
        {
            if (snapshot is null || !_enabled() || !_watching())
            {
                return;
            }

            var now = snapshot.TakenUtc;
            // With one second of slack, a sample 59.2 s after the last one is recorded and one at
            // 58.9 s is not.
            if (_last is { } last && now >= last && now - last < SampleEvery - Slack)
            {
                return;
            }

            // Stored before Record, so a snapshot that fails inside Record still uses up its
            // minute.
            _last = now;
            // Only groups with at least one window are recorded, so processes with no window never
            // enter the memory.
            _memory.Record(
                from g in snapshot.Groups
                where g.TotalWindows > 0 && !g.Members.Any(m => m.Id.Pid == _ownPid)
                select (g.Root.ExeName, g.TotalPrivateBytes),
                _localDate(now));
        }
        catch (Exception)
        {
            // The worker's catch is the next fence down; this one keeps a
            // snapshot it cannot read from costing the caller anything.
        }
    }
}
