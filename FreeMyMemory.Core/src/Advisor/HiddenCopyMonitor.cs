/*
 * Judges whether closable hidden browser copies are still in use, keeping a rolling history that
 * is guarded by one lock. Evaluate finds the copies in a snapshot and passes the closable ones to
 * Observe, at most once per minimum interval. It then stamps each copy with the reason Check
 * derives from that history. Observe samples tree CPU and the TCP table, and records when a copy
 * was first seen, when it last worked or connected, and how long its listening port has been
 * quiet. Recheck repeats detection against fresh process data just before a close and reads the
 * TCP table once more.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Advisor;

public sealed class HiddenCopyMonitor
{
    /// <summary>
    /// How long a listening port must see no connection before Connected is dropped and CPU no
    /// longer counts as Working.
    /// </summary>
    public static readonly TimeSpan QuietForUnused = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Only copies whose parent is known and gone, that have a port and don't use the default
    /// profile, run the quiet clock.
    /// </summary>
    public static bool QuietRuleApplies(HiddenCopy c)
        => !c.ParentAlive && !c.ParentUnknown && c.HasPort && !c.DefaultProfile;

    /// <summary>
    /// Null when the copy has no running quiet clock, for example when the quiet rule doesn't apply
    /// to it.
    /// </summary>
    public DateTime? QuietSince(ProcessIdentity root)
    {
        lock (_gate) return _quietSince.TryGetValue(root, out var t) ? t : null;
    }

    private readonly Func<ProcessIdentity, string> _commandLine;
    private readonly Func<ProcessIdentity, string> _freshCommandLine;
    private readonly BrowserFolders _folders;
    private readonly Func<ProcessSample, string> _name;
    private readonly Func<IReadOnlyList<TcpRow>> _readTcp;

    private readonly Func<bool> _watching;
    /// <summary>
    /// Clamped to at least one, because the averaged CPU is scaled by it.
    /// </summary>
    private readonly int _cores;

    private readonly object _gate = new();
    private readonly Queue<DateTime> _observations = new();
    /// <summary>
    /// Per root, the summed CPU of its tree at each observation inside the window; Observe rebuilds
    /// it each time, so roots that stop being candidates drop out.
    /// </summary>
    private Dictionary<ProcessIdentity, List<(DateTime At, double Cpu)>> _cpu = new();
    private Dictionary<ProcessIdentity, DateTime> _firstSeen = new();
    private Dictionary<ProcessIdentity, DateTime> _quietSince = new();
    /// <summary>
    /// Per root and reason, the time that reason was last seen; Check honours a stamp for Hold
    /// after it.
    /// </summary>
    private readonly Dictionary<ProcessIdentity, Dictionary<InUseReason, DateTime>> _signal = new();
    /// <summary>
    /// The cached result and snapshot answer a repeated snapshot without work; _last is the time of
    /// the last observation, not of the last Evaluate.
    /// </summary>
    private IReadOnlyList<HiddenCopy> _lastResult = [];
    private DateTime? _last;
    private MetricsSnapshot? _lastSnapshot;

    public HiddenCopyMonitor(
        Func<ProcessIdentity, string> commandLine,
        Func<ProcessIdentity, string> freshCommandLine,
        BrowserFolders folders,
        Func<ProcessSample, string> name,
        Func<IReadOnlyList<TcpRow>> readTcp,
        Func<bool> watching,
        int processorCount)
    {
        _commandLine = commandLine ?? throw new ArgumentNullException(nameof(commandLine));
        _freshCommandLine = freshCommandLine ?? throw new ArgumentNullException(nameof(freshCommandLine));
        _folders = folders ?? throw new ArgumentNullException(nameof(folders));
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _readTcp = readTcp ?? throw new ArgumentNullException(nameof(readTcp));
        _watching = watching ?? throw new ArgumentNullException(nameof(watching));
        _cores = Math.Max(1, processorCount);
    }

    /// <summary>
    /// Counts every attempt to read the TCP table, from both Observe and Recheck, including reads
    /// that throw.
    /// </summary>
    public int TcpReads { get; private set; }

    public IReadOnlyList<HiddenCopy> Evaluate(MetricsSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);
        lock (_gate)
        {
            // The same snapshot object returns the cached result, so one sample never advances the
            // history twice.
            if (ReferenceEquals(s, _lastSnapshot)) return _lastResult;
            try
            {
                var now = s.TakenUtc;
                // Detection runs with a judge that always answers None; the in-use reasons are
                // filled in below from this monitor's own history.
                var found = HiddenCopies.Find(s, _commandLine, _folders, (_, _) => InUseReason.None, _name);
                var candidates = found.Where(c => c.WillBeClosable).ToList();
                // The history only advances when some copy is closable, the interval has passed
                // and watching is on; Check runs either way.
                if (candidates.Count > 0 && IsDue(now) && SafeWatching()) Observe(now, candidates);
                var judged = found.Select(c => c.WillBeClosable ? c with { InUse = Check(c.Group.Root.Id, now) } : c).ToList();
                // An older snapshot still gets its answer but never replaces the cache.
                if (_lastSnapshot is null || s.TakenUtc >= _lastSnapshot.TakenUtc)
                {
                    _lastSnapshot = s;
                    _lastResult = judged;
                }
                return judged;
            }
            catch (Exception)
            {
                // Any failure yields no copies at all rather than a partial list.
                return [];
            }
        }
    }

    public HiddenCopyRefusal Recheck(ProcessSample root, IReadOnlyList<ProcessSample> fresh, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(fresh);
        try
        {
            // The root alone is wrapped as a one-process group keyed by its lower-cased exe name
            // and pid, and detection reruns with fresh processes and command lines.
            var detected = HiddenCopies.Detect(new AppGroup(root.ExeName.ToLowerInvariant() + "#" + root.Id.Pid, root,
                [root], root.PrivateBytes, root.CpuPercent, root.DiskBytesPerSec, root.GpuPercent, root.VisibleWindowCount),
                fresh, _freshCommandLine, _folders);
            // Each refusal here returns Changed because the copy no longer matches what made it
            // closable, for example it gained a live parent or is younger than the required age.
            if (detected is not (var launch, var tree)) return HiddenCopyRefusal.Changed;
            if (HiddenCopies.IsDefaultProfile(launch.ProfileDir, _folders)) return HiddenCopyRefusal.Changed;
            if (launch.ParentUnknown && !launch.HasPort) return HiddenCopyRefusal.Changed;
            if (HiddenCopies.LiveParentOf(root, ConsoleHosts.ByPid(fresh)) is not null) return HiddenCopyRefusal.Changed;
            if (nowUtc - root.Id.StartTimeUtc < HiddenCopies.RequiredAge(launch.ParentUnknown)) return HiddenCopyRefusal.Changed;

            lock (_gate)
            {
                // Reasons already held in the history refuse the close without touching the TCP
                // table.
                if (Check(root.Id, nowUtc) != InUseReason.None) return HiddenCopyRefusal.InUse;
                TcpReads++;
            }
            // The table is read after the lock is released; any connection, or any traffic on a
            // port the tree listens on, refuses the close.
            var pids = tree.Select(p => p.Id.Pid).ToHashSet();
            var fromWire = _readTcp();
            return TcpTable.IsConnected(pids, fromWire) || TcpTable.SeenOnPorts(TcpTable.ListeningPorts(pids, fromWire), fromWire)
                ? HiddenCopyRefusal.InUse
                : HiddenCopyRefusal.None;
        }
        catch (Exception)
        {
            // A failure refuses as Changed, so a recheck that couldn't finish never lets a close
            // go ahead.
            return HiddenCopyRefusal.Changed;
        }
    }

    private InUseReason Check(ProcessIdentity root, DateTime nowUtc)
    {
        // JustSeen stays unless the history is current (the last observation is within MaxGap and
        // not ahead of now) and the root was first seen at least Window ago.
        var reason =
            _last is { } last && nowUtc - last <= InUseTracker.MaxGap && nowUtc >= last && _firstSeen.TryGetValue(root, out var since) &&
            nowUtc - since >= InUseTracker.Window
                ? InUseReason.None
                : InUseReason.JustSeen;
        if (_signal.TryGetValue(root, out var signals))
            foreach (var (signal, at) in signals)
                if (nowUtc - at <= InUseTracker.Hold) reason |= signal;
        // With a quiet clock started at 10:00, Connected is cleared from 10:30 on, even if a
        // Connected stamp is still within Hold; JustSeen and Working are untouched.
        if (_quietSince.TryGetValue(root, out var quiet) && nowUtc - quiet >= QuietForUnused)
            reason &= ~InUseReason.Connected;
        return reason;
    }

    public IReadOnlySet<string> LastKeys
    {
        get { lock (_gate) return _lastResult.Select(c => c.Group.Key).ToHashSet(StringComparer.Ordinal); }
    }

    /// <summary>
    /// Due on the first call, after MinInterval, or when the clock has gone backwards.
    /// </summary>
    private bool IsDue(DateTime nowUtc) => _last is not { } last || nowUtc - last >= InUseTracker.MinInterval || nowUtc < last;

    private bool SafeWatching()
    {
        try
        {
            return _watching();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Observe(DateTime nowUtc, IReadOnlyList<HiddenCopy> candidates)
    {
        // No prior observation, a gap beyond MaxGap or a clock step backwards wipes the CPU,
        // first-seen and quiet history, so every copy starts over as just seen.
        if (_last is not { } last || nowUtc - last > InUseTracker.MaxGap || nowUtc < last)
        {
            _observations.Clear();
            _cpu.Clear();
            _firstSeen.Clear();
            _quietSince.Clear();
        }
        _last = nowUtc;
        _observations.Enqueue(nowUtc);
        while (_observations.Count > 0 && nowUtc - _observations.Peek() > InUseTracker.Window) _observations.Dequeue();

        IReadOnlyList<TcpRow>? tcp;
        try { TcpReads++; tcp = _readTcp(); }
        catch (Exception) { tcp = null; }
        // A failed read gives no rows, and an empty table doesn't count as loaded, which keeps the
        // quiet clock from running on it.
        var listsLoaded = tcp is { Count: > 0 };
        var rows = tcp ?? [];

        var nextCpu = new Dictionary<ProcessIdentity, List<(DateTime At, double Cpu)>>();
        var nextFirst = new Dictionary<ProcessIdentity, DateTime>();
        var nextQuiet = new Dictionary<ProcessIdentity, DateTime>();
        foreach (var c in candidates)
        {
            var root = c.Group.Root.Id;
            // The first-seen time survives only while the copy stays a candidate in consecutive
            // observations.
            nextFirst[root] = _firstSeen.TryGetValue(root, out var t) ? t : nowUtc;
            var baseline = _cpu.TryGetValue(root, out var l) ? l : [];
            baseline.RemoveAll(x => nowUtc - x.At > InUseTracker.Window);
            // Non-finite CPU readings count as zero, so one bad reading can't spoil the average.
            baseline.Add((nowUtc, c.Tree.Sum(p => double.IsFinite(p.CpuPercent) ? p.CpuPercent : 0)));
            nextCpu[root] = baseline;

            var added = InUseReason.None;
            var pids = c.Tree.Select(p => p.Id.Pid).ToHashSet();
            if (TcpTable.IsConnected(pids, rows)) added |= InUseReason.Connected;
            var quietNow = false;
            if (QuietRuleApplies(c))
            {
                var listen = TcpTable.ListeningPorts(pids, rows);
                if (TcpTable.SeenOnPorts(listen, rows)) added |= InUseReason.Connected;
                // The quiet clock only keeps running while the port list was read, a port is
                // really being listened to and nothing was connected; otherwise it starts over
                var quietStart = listsLoaded && listen.Count > 0 && (added & InUseReason.Connected) == 0 && _quietSince.TryGetValue(root, out var prior)
                    ? prior
                    : nowUtc;
                nextQuiet[root] = quietStart;
                quietNow = nowUtc - quietStart >= QuietForUnused;
            }
            // Missing samples count as zero; for example, samples of 1.0 and 0.5 over three window
            // observations on 4 cores give 1.5 / 3 × 4 = 2, just enough for Working.
            var cpu = baseline.Sum(x => x.Cpu) / _observations.Count * _cores;
            // A copy whose quiet clock has reached 30 minutes is never flagged Working, whatever
            // its CPU.
            if (cpu >= InUseTracker.HiddenCopyBusyCorePercent && !quietNow) added |= InUseReason.Working;
            if (added != InUseReason.None)
            {
                if (!_signal.TryGetValue(root, out var got))
                    _signal[root] = got = [];
                foreach (var reason in new[] { InUseReason.Working, InUseReason.Connected })
                    if ((added & reason) != 0) got[reason] = nowUtc;
            }
        }
        // Swapping in the rebuilt maps drops every copy that was not a candidate this time.
        _cpu = nextCpu;
        _firstSeen = nextFirst;
        _quietSince = nextQuiet;
        // Drop a memory once it has fully aged off the hold, or once its copy is no longer a candidate
        foreach (var root in _signal.Where(kv => kv.Value.Values.All(at => nowUtc - at > InUseTracker.Hold) || !nextFirst.ContainsKey(kv.Key))
                     .Select(kv => kv.Key).ToList())
            _signal.Remove(root);
    }
}
