/*
 * Decides whether a candidate program is in use, and feeds the in-use tracker from two sources
 * that never overlap. Observe takes the open window's snapshots while Watching is true.
 * ObserveFromTray takes background snapshots while the window is closed and alerts are on. Both
 * paths pass Tracker.IsDue, and the tray path adds its own four-second guard, claimed under a
 * lock, so two passes cannot record the same look. Detector reads go through SafeRead, so a
 * failing reader yields no activity. Check, IsBusyUnused and IsInUseNow ask the same tracker, and
 * IsInUseNow reads any failure as in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Implements IInUseJudge by handing every judgement to the InUseTracker it owns. What it adds is
/// the gating of who may feed that tracker, and when.
/// </summary>
public sealed class InUseMonitor : IInUseJudge
{
    /// <summary>
    /// Watch from the tray recommendation while the window is closed. Off:
    /// nothing feeds the monitor while the window is closed.
    /// </summary>
    public static readonly bool WatchFromTray = true;

    /// <summary>
    /// How often (4 s) the window-closed look may feed the tracker.
    /// </summary>
    public static readonly TimeSpan TrayEvery = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Half a poll of slack on the 4 s guard, so a monitor pass that fires a few
    /// milliseconds early does not park the look for a whole extra pass.
    /// </summary>
    private static readonly TimeSpan TraySlack = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The activity reader, replaceable through the constructor. The default, ReadActivity, reads
    /// audio session peaks and the microphone state.
    /// </summary>
    private readonly Func<IReadOnlyList<ProcessSample>, ActivityReading> _readActivity;
    /// <summary>
    /// Volatile because the window writes it while the background worker reads it on
    /// another thread.
    /// </summary>
    private volatile bool _watching;

    /// <summary>
    /// The last look from a tray pass, UTC: a second monitor
    /// pass while the window is closed and the background refresh is mid-read
    /// cannot pile a second ObserveFromTray behind the first.
    /// </summary>
    private DateTime? _lastTrayLook;
    /// <summary>
    /// Covers only the due checks and the claim of _lastTrayLook. The tracker call runs after the
    /// lock is released, so the lock is never held while candidates are rated or detectors are
    /// read.
    /// </summary>
    private readonly object _trayGate = new();

    public InUseMonitor(
        Func<int, DateTime?> lastForegroundUtc,
        Func<IReadOnlyList<ProcessSample>, ActivityReading>? readActivity = null,
        int? processorCount = null)
    {
        // The processor count defaults to the machine's. It is injectable along with the
        // foreground lookup, so the tracker can be built on fixed inputs.
        Tracker = new InUseTracker(processorCount ?? Environment.ProcessorCount, lastForegroundUtc);
        _readActivity = readActivity ?? ReadActivity;
    }

    public InUseTracker Tracker { get; }

    /// <summary>
    /// True only while the window is shown. The worker reads this too: the
    /// gate that decides whether the monitor is fed is the same one that decides
    /// whether the worker samples, and there is no window in which the monitor
    /// is fed but the worker is not.
    /// </summary>
    public bool Watching
    {
        get => _watching;
        set => _watching = value;
    }

    /// <summary>
    /// Note one snapshot. Run this from the background worker on every
    /// collection, and only while the window is open; the window-closed
    /// passes go through ObserveFromTray.
    /// </summary>
    public void Observe(MetricsSnapshot snapshot, IReadOnlyList<RatedGroup> open)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(open);
        // A window snapshot is dropped when the window is not watching, or when the tracker is not
        // due at this instant. Window passes closer together than the tracker's interval therefore
        // record nothing.
        if (!_watching || !Tracker.IsDue(snapshot.TakenUtc))
        {
            return;
        }

        // Re-check inside the call: a tray look that ran between the gate above
        // and this line is still inside the tracker's interval, so the late
        // window pass records nothing.
        Tracker.Observe(snapshot.TakenUtc, snapshot.Processes, open.Select(r => r.Group), SafeRead(snapshot.Processes),
            force: false);
    }

    /// <summary>
    /// Do the tray passes feed the monitor? True while the window is closed,
    /// because the window feeds it itself while it is open, and alerts are on:
    /// with alerts off nobody and nothing can hear a recommendation, so there
    /// is nothing to remember.
    /// </summary>
    public static bool LooksFromTray(bool windowWatching, bool alertsOn) =>
        WatchFromTray && !windowWatching && alertsOn;

    /// <summary>
    /// Is the window-closed look due? True with no previous look, once the
    /// guard has passed after one, false inside the guard. It does not read
    /// DateTime.UtcNow: the caller snaps the pass time once and hands it here,
    /// so the gates in InUseTracker and here see the same now.
    /// </summary>
    public static bool TrayLookDue(DateTime? lastUtc, DateTime nowUtc) =>
        lastUtc is not { } last || nowUtc < last || (nowUtc - last) >= TrayEvery - TraySlack;

    /// <summary>
    /// Note one snapshot from the window-closed look.
    /// </summary>
    public bool ObserveFromTray(MetricsSnapshot snapshot,
        Func<AppGroup, RatedItem> rate, bool alertsOn)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(rate);

        var at = snapshot.TakenUtc;

        // The check and the claim share one lock, so of two tray passes arriving together only the
        // first can pass; it writes its time before the second reads it. With TrayEvery 4 s and
        // 0.5 s of slack, a look at 10:00:00 lets the next through from 10:00:03.5. A pass time
        // earlier than the last look also passes, so a clock set back does not stall the look.
        lock (_trayGate)
        {
            // alertsOn goes through the caller once, not again here: the setting may
            // have flipped between the two reads, and one answer per pass is the
            // contract.
            if (!LooksFromTray(_watching, alertsOn)
                || !TrayLookDue(_lastTrayLook, at)
                || !Tracker.IsDue(at))
            {
                return false;
            }

            // The slot is claimed before any rating. A pass that later throws still counts as the
            // last look, and the next one waits out the guard.
            _lastTrayLook = at;
        }

        // An exception from rating, from filtering the open candidates or from the tracker is
        // caught below, and the pass reports false.
        try
        {
            // Only the open candidates, as the window feeds them.
            var open = HomeAdvisor.RateAll(snapshot, rate)
                .Where(HomeAdvisor.IsOpen)
                .Select(r => r.Group);
            return Tracker.Observe(at, snapshot.Processes, open,
                SafeRead(snapshot.Processes),
                force: false);
        }
        catch (Exception)
        {
            // Any failure means nothing was recorded, but the claimed _lastTrayLook is kept.
            return false;
        }
    }

    /// <summary>The tracker's call for one candidate, from its own data.</summary>
    public InUseReason Check(RatedGroup group, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        return Tracker.Check(group.Group, group.ConsoleHost, nowUtc);
    }

    /// <summary>Busy for a while on nothing heard.</summary>
    public bool IsBusyUnused(RatedGroup group, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        return Tracker.IsBusyUnused(group.Group, group.ConsoleHost, nowUtc);
    }

    /// <summary>
    /// Answers from a fresh snapshot, not from history. The console host is found among the
    /// snapshot's processes by PID, the detectors are read once, and any reason other than None
    /// counts as in use.
    /// </summary>
    public bool IsInUseNow(AppGroup group, MetricsSnapshot? fresh)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (fresh is null)
        {
            return true; // never sample blind: an unreadable system reads as in use
        }

        try
        {
            var host = Processes.ConsoleHosts.FindHost(group, Processes.ConsoleHosts.ByPid(fresh.Processes));
            // Judged at the wall clock, not at fresh.TakenUtc, so an older snapshot is weighed at
            // the moment of the call.
            var now = DateTime.UtcNow;
            return Tracker.CheckNow(group, host, fresh.Processes, SafeRead(fresh.Processes), now) != InUseReason.None;
        }
        catch (Exception)
        {
            return true; // a scan that fails reads as in use, the honest side
        }
    }

    /// <summary>
    /// One read of the two detectors, in the background from a sampling worker:
    /// the audio sessions include a native peak read per session and the
    /// microphone read a registry walk, so the window's monitor never finds any
    /// waiting when it asks.
    /// </summary>
    public static ActivityReading ReadActivity(IReadOnlyList<ProcessSample> processes) =>
        new(AudioSessions.ReadPeaks(),
            MicrophoneInUse.Pids(processes, MicrophoneInUse.Read()));

    /// <summary>
    /// Wraps the injected reader so a detector failure never reaches Observe, ObserveFromTray or
    /// IsInUseNow; each of them gets ActivityReading.Nothing instead.
    /// </summary>
    private ActivityReading SafeRead(IReadOnlyList<ProcessSample> processes)
    {
        try
        {
            return _readActivity(processes);
        }
        catch (Exception)
        {
            return ActivityReading.Nothing; // a blind reader never invents a call
        }
    }
}
