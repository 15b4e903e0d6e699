/*
 * Keeps, per candidate app, a rolling minute of CPU samples for every process in its tree, minute
 * buckets of disk I/O and a last-engaged time, and turns them into InUseReason flags. Observe runs
 * on a throttled tick: it rebuilds each candidate's tree, banks CPU, and stamps positive signals
 * that then hold for Hold. Check, IsBusyUnused and CheckNow read that state under the same lock,
 * and CheckNow also judges a fresh process table. Verdicts carry JustSeen until a full window has
 * been observed. A wall-clock jump past MaxGap clears all state except the signal stamps.
 */
using System.Diagnostics;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Decides whether an app looks like it is in use right now, out of signals that are cheap
/// enough to take every couple of seconds: the member tree's CPU and disk activity, the
/// windows that last had foreground focus, sound output and microphone access.
/// </summary>
public sealed class InUseTracker
{
    /// <summary>Sound peak at or above which a process counts as producing sound.</summary>
    public const double SoundPeak = 0.01;
    /// <summary>Summed core-percent of a tree's non-helper processes that counts as working.</summary>
    public const double WorkingCorePercent = 5d;
    public const double HiddenCopyBusyCorePercent = 2d;
    public const double ChildCorePercent = 1d;
    /// <summary>How long a positive signal holds the advice down.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromMinutes(3);
    /// <summary>Per-process CPU is summed over the most recent observations inside this
    /// window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    /// <summary>Recently used = last time in the foreground within this span.</summary>
    public static readonly TimeSpan RecentForeground = TimeSpan.FromMinutes(2);
    /// <summary>Minimum spacing between two unforced observations.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(2);
    /// <summary>A wall-clock jump (sleep, clock change) longer than this resets the
    /// tracker instead of folding the old observations into the window after it.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromSeconds(10);
    /// <summary>How long since the app was last engaged before working alone no longer
    /// holds the advice down.</summary>
    public static readonly TimeSpan BusyUnusedAfter = TimeSpan.FromMinutes(30);
    /// <summary>Disk I/O rate at or above which a busy but unused app still counts as in use.</summary>
    public const long BusyUnusedIoBytesPerMinute = 1L << 20;
    /// <summary>Child-process names that always count as the application's own helpers.</summary>
    public static readonly IReadOnlySet<string> HelperExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "conhost.exe", "openconsole.exe", "msedgewebview2.exe", "crashpad_handler.exe",
        "werfault.exe",
    };

    /// <summary>
    /// Read once per process lifetime; IsOwnHelper compares a root's folder against it.
    /// </summary>
    private static readonly string Windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Always at least 1; multiplies a sample's CpuPercent into core-percent, so a CpuPercent of
    /// 2.5 on 4 cores is 10, above WorkingCorePercent.
    /// </summary>
    private readonly int _cores;
    /// <summary>
    /// Called with a pid; a null result means no known foreground time. It is invoked while _gate
    /// is held.
    /// </summary>
    private readonly Func<int, DateTime?> _lastForeground;
    /// <summary>
    /// Every read and write of the fields below happens inside a lock on this object.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Times of the observations inside Window; its Count is the divisor in AverageCorePercent.
    /// </summary>
    private readonly Queue<DateTime> _observations = new();
    /// <summary>
    /// Holds the raw CpuPercent per sample, and the cores factor is applied only when averaging.
    /// The whole map is replaced on each Observe, so a process outside every candidate tree loses
    /// its history.
    /// </summary>
    private Dictionary<ProcessIdentity, List<(DateTime At, double Core)>> _cpu = new();
    /// <summary>
    /// Root identity to the time Observe first saw it as a candidate; used for JustSeen.
    /// </summary>
    private Dictionary<ProcessIdentity, DateTime> _firstSeen = new();
    /// <summary>
    /// Pids of each root's tree at the last observation, added to the foreground lookup in
    /// RawCheckLocked.
    /// </summary>
    private Dictionary<ProcessIdentity, int[]> _treePids = new();
    /// <summary>
    /// Unlike the maps above, this is never replaced or reset. Each root gets SignalBits stamps
    /// indexed by flag bit, where default means never stamped, and entries leave only through the
    /// pruning at the end of Observe.
    /// </summary>
    private readonly Dictionary<ProcessIdentity, DateTime[]> _signal = new();
    /// <summary>
    /// Per root, the later of its last foreground time and its last genuine activity;
    /// DropsWorkingLocked measures idleness from it.
    /// </summary>
    private Dictionary<ProcessIdentity, DateTime> _engagedAt = new();
    /// <summary>
    /// Per root, minute buckets of summed disk bytes-per-second readings.
    /// </summary>
    private Dictionary<ProcessIdentity, Queue<IoMinute>> _io = new();
    /// <summary>
    /// _last is the latest observation and _since the latest reset; both are null until the first
    /// Observe.
    /// </summary>
    private DateTime? _last, _since;

    /// <param name="processorCount">Logical CPUs, for normalizing CPU% to core-percent.</param>
    /// <param name="lastForegroundUtc">Foreground tracker lookup by pid.</param>
    public InUseTracker(int processorCount, Func<int, DateTime?> lastForegroundUtc)
    {
        // Guards against zero or negative counts, so core-percent never collapses to zero.
        _cores = Math.Max(1, processorCount);
        _lastForeground = lastForegroundUtc ?? throw new ArgumentNullException(nameof(lastForegroundUtc));
    }

    /// <summary>Whether Observe would do anything right now.</summary>
    public bool IsDue(DateTime nowUtc)
    {
        lock (_gate)
        {
            return IsDueLocked(nowUtc);
        }
    }

    /// <summary>Still inside the window a fresh tracker needs before its verdicts count.
    /// True right after construction and again after any stretch the tick did not run - a
    /// suspend/resume is a wall-clock jump Observe already treated as a reset.</summary>
    public bool IsLearning(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Learning while nothing has been observed, while the last observation is older than
            // MaxGap (the next Observe resets), after the clock moved back, or within Window of
            // the last reset. Reset at 10:00:00 with ticks every 2 s: learning at 10:00:45, not at
            // 10:01:00.
            return _last is not { } last || nowUtc - last > MaxGap
                || nowUtc < last || _since is not { } since || nowUtc - since < Window;
        }
    }

    /// <summary>Takes one observation: per-process CPU is banked, candidate trees refreshed,
    /// and positive signals stamped so <see cref="Check"/> stays cheap. Returns whether
    /// the throttle let it run.</summary>
    /// <param name="force">Runs the observation even when the throttle would skip it.</param>
    public bool Observe(DateTime nowUtc, IReadOnlyList<ProcessSample> processes,
        IEnumerable<AppGroup> candidates, ActivityReading activity, bool force = false)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(activity);
        lock (_gate)
        {
            // force skips only the throttle; the reset check below still applies.
            if (!force && !IsDueLocked(nowUtc))
            {
                return false;
            }
            // A wall-clock jump is a reset, not a gap folded into the window after it.
            if (_last is not { } resetLast || nowUtc - resetLast > MaxGap || nowUtc < resetLast)
            {
                // _signal is left alone, so stamps from before a forward jump still hold for up to
                // Hold after it, while stamps later than a clock that moved back are not held.
                _observations.Clear();
                _cpu.Clear();
                _firstSeen.Clear();
                _treePids.Clear();
                _engagedAt.Clear();
                _io.Clear();
                // Starts the window IsLearning waits out.
                _since = nowUtc;
            }
            _last = nowUtc;
            _observations.Enqueue(nowUtc);
            // The entry just enqueued is never removed, so Count stays at least 1 and
            // AverageCorePercent never divides by zero.
            while (_observations.Count > 0 && nowUtc - _observations.Peek() > Window)
            {
                _observations.Dequeue();
            }
            // Built once per observation and shared by every candidate's tree walk.
            var children = ChildrenOf(processes);
            // State is rebuilt into new maps and swapped in afterwards, so any root or process
            // missing from this call's candidates loses its history.
            var nextCpu = new Dictionary<ProcessIdentity, List<(DateTime, double)>>();
            var firstSeen = new Dictionary<ProcessIdentity, DateTime>();
            var treePids = new Dictionary<ProcessIdentity, int[]>();
            var engaged = new Dictionary<ProcessIdentity, DateTime>();
            var io = new Dictionary<ProcessIdentity, Queue<IoMinute>>();
            foreach (var group in candidates)
            {
                var tree = Tree(group, children);
                foreach (var process in tree)
                {
                    var id = process.Process.Id;
                    // A process in two candidates' trees gets one sample per observation; the
                    // later group averages the same series.
                    if (nextCpu.ContainsKey(id))
                    {
                        continue;
                    }
                    // The old list is reused and pruned in place; samples older than Window drop
                    // out before the new one is added.
                    var series = _cpu.TryGetValue(id, out var old) ? old : [];
                    series.RemoveAll(sample => nowUtc - sample.At > Window);
                    series.Add((nowUtc, process.Process.CpuPercent));
                    nextCpu[id] = series;
                }
                var rootId = group.Root.Id;
                // A root keeps its first sighting while it stays a candidate; a new root starts at
                // now and reports JustSeen for a full Window.
                firstSeen[rootId] = _firstSeen.TryGetValue(rootId, out var seen) ? seen : nowUtc;
                treePids[rootId] = tree.Select(t => t.Process.Id.Pid).ToArray();
                // Engagement carries over, moved forward by any later foreground time
                // among the tree's pids.
                var engagedUtc = _engagedAt.TryGetValue(rootId, out var kept) ? kept : nowUtc;
                foreach (var pid in treePids[rootId])
                {
                    // Only foreground times later than the kept engagement and not in the future
                    // advance it. A root seen for the first time starts engaged at now, so it
                    // cannot be busy-unused before BusyUnusedAfter passes.
                    if (_lastForeground(pid) is { } at && at > engagedUtc && at <= nowUtc)
                    {
                        engagedUtc = at;
                    }
                }
                engaged[rootId] = engagedUtc;
                // AddIo appends to the existing queue and returns it.
                io[rootId] = AddIo(_io.TryGetValue(rootId, out var oldIo) ? oldIo : new Queue<IoMinute>(), tree, nowUtc);
                // The CPU weighting is the window average from nextCpu, which already includes
                // this sample.
                var signal = Signals(tree, p => AverageCorePercent(p, nextCpu), activity, nowUtc);
                if (signal != InUseReason.None)
                {
                    Mark(rootId, nowUtc, signal);
                }
                // Genuine activity re-stamps engagement; CPU work alone does not, since work
                // nobody engages with is what busy-but-unused looks for.
                if ((signal & ~(InUseReason.Foreground | InUseReason.Working)) != InUseReason.None)
                {
                    engaged[rootId] = nowUtc;
                }
            }
            _cpu = nextCpu;
            _firstSeen = firstSeen;
            _treePids = treePids;
            _engagedAt = engaged;
            _io = io;
            // Signals older than the hold with stale owners disappear from
            // candidates, so they would otherwise be stranded forever.
            foreach (var id in _signal
                .Where(kv => Held(kv.Value, nowUtc) == InUseReason.None)
                .Select(kv => kv.Key)
                .ToList())
            {
                // Held also ignores stamps later than now, so a root whose stamps all lie ahead of
                // a clock that moved back is removed too.
                _signal.Remove(id);
            }
            return true;
        }
    }

    /// <summary>Gates a decision about one app against its root's processes: held signals,
    /// recent foreground use of any member, and whether the app was seen long enough ago
    /// for a verdict to count.</summary>
    public InUseReason Check(AppGroup group, ProcessSample? consoleHost, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        lock (_gate)
        {
            var raw = RawCheckLocked(group, consoleHost, nowUtc);
            // DropsWorkingLocked only turns a verdict that is exactly Working into None.
            return DropsWorkingLocked(group, consoleHost, raw, nowUtc) ? InUseReason.None : raw;
        }
    }

    /// <summary>Whether the app is working but has not been engaged for long, so that
    /// its working signal is dropped.</summary>
    public bool IsBusyUnused(AppGroup group, ProcessSample? consoleHost, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        lock (_gate)
        {
            // True exactly when Check would have turned a raw Working into None.
            return DropsWorkingLocked(group, consoleHost, RawCheckLocked(group, consoleHost, nowUtc), nowUtc);
        }
    }

    private InUseReason RawCheckLocked(AppGroup group, ProcessSample? consoleHost, DateTime nowUtc)
    {
        var root = group.Root.Id;
        var reason = InUseReason.None;
        // JustSeen also covers a stale or backward clock, and a root that was not a candidate at
        // the last Observe and so has no first sighting.
        if (_last is not { } lastNow || nowUtc - lastNow > MaxGap || nowUtc < lastNow
            || !_firstSeen.TryGetValue(root, out var seen) || nowUtc - seen < Window)
        {
            // Before a full window has passed the tracker has too few observations of this
            // app, so its verdict would rest on empty evidence.
            reason |= InUseReason.JustSeen;
        }
        if (_signal.TryGetValue(root, out var held))
        {
            // A Sound stamp from 10:00:00 still counts at 10:03:00 but not at 10:03:01.
            reason |= Held(held, nowUtc);
        }
        // Members, the observed tree and the console host all count for foreground use.
        IEnumerable<int> members = group.Members.Select(m => m.Id.Pid);
        if (_treePids.TryGetValue(root, out var tree))
        {
            members = members.Concat(tree);
        }
        if (consoleHost is not null)
        {
            members = members.Append(consoleHost.Id.Pid);
        }
        // Distinct keeps the foreground lookup to one call per pid.
        if (members.Distinct().Any(p => _lastForeground(p) is { } at && nowUtc - at <= RecentForeground))
        {
            reason |= InUseReason.RecentlyUsed;
        }
        return reason;
    }

    /// <summary>Like <see cref="Check"/>, but also takes the signals of a freshly gathered
    /// sample, so a decision does not wait on the next observation. A fresh signal is
    /// stamped as well, and the caller treats a non-None result as the app being in use.</summary>
    public InUseReason CheckNow(AppGroup group, ProcessSample? consoleHost, IReadOnlyList<ProcessSample> freshProcesses, ActivityReading activity, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(freshProcesses);
        ArgumentNullException.ThrowIfNull(activity);
        // A group whose root is not in the fresh table keeps its original processes.
        var fresh = Refreshed(group, freshProcesses);
        // A fresh sample has no window to average, so the instantaneous CpuPercent times cores is
        // used, and one busy sample can yield Working. This is computed before taking the lock.
        var signal = Signals(Tree(fresh, ChildrenOf(freshProcesses)), p => p.CpuPercent * _cores, activity, nowUtc);
        lock (_gate)
        {
            var root = group.Root.Id;
            if (signal != InUseReason.None)
            {
                Mark(root, nowUtc, signal);
            }
            // Engagement is bumped only for a root Observe already tracks, and as there not by
            // CPU work alone; CheckNow never adds roots to _engagedAt.
            if ((signal & ~(InUseReason.Foreground | InUseReason.Working)) != InUseReason.None
                && _engagedAt.ContainsKey(root))
            {
                _engagedAt[root] = nowUtc;
            }
            // The fresh signal is OR-ed in directly alongside the stored verdict.
            var why = RawCheckLocked(fresh, consoleHost, nowUtc) | signal;
            return DropsWorkingLocked(fresh, consoleHost, why, nowUtc) ? InUseReason.None : why;
        }
    }

    /// <summary>The evidence rules, free of tracker state: what activity means for a member
    /// tree whose per-process CPU the caller has already weighted (observation average by
    /// process identity, or CpuPercent*cores on a fresh sample).</summary>
    public static InUseReason Signals(IReadOnlyList<TreeProcess> tree,
        Func<ProcessSample, double> corePercent, ActivityReading activity, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(corePercent);
        ArgumentNullException.ThrowIfNull(activity);
        var reason = InUseReason.None;
        var total = 0.0;
        foreach (var member in tree)
        {
            var process = member.Process;
            // Peaks are looked up by pid, and helpers count too: a helper playing audio at 0.01 or
            // more marks Sound.
            if (activity.AudioPeaks.TryGetValue(process.Id.Pid, out var peak) && peak >= SoundPeak)
            {
                reason |= InUseReason.Sound;
            }
            if (activity.MicrophonePids.Contains(process.Id.Pid))
            {
                reason |= InUseReason.Microphone;
            }
            // Helpers add Sound and Microphone but no CPU and no RunningTask.
            if (!member.IsHelper)
            {
                var core = corePercent(process);
                total += core;
                // A child started within the window, or one doing work, is a running task.
                var age = nowUtc - process.Id.StartTimeUtc;
                // Members never raise RunningTask. A child started 30 s ago counts whatever its
                // CPU, and one started 5 minutes ago counts at 1.2 core-percent. A start time
                // later than now gives a negative age and counts only by CPU.
                if (!member.IsMember && (age >= TimeSpan.Zero && age <= Window || core >= ChildCorePercent))
                {
                    reason |= InUseReason.RunningTask;
                }
            }
        }
        // Members and non-helper children together: 3.0 plus 2.5 core-percent gives 5.5, which is
        // Working.
        if (total >= WorkingCorePercent)
        {
            reason |= InUseReason.Working;
        }
        return reason;
    }

    /// <summary>The group's member tree within the given process table.</summary>
    public static IReadOnlyList<TreeProcess> Tree(AppGroup group, IReadOnlyList<ProcessSample> processes)
    {
        return Tree(group, ChildrenOf(processes));
    }

    /// <summary>Whether a descendant is the root's own helper: a known helper name, the
    /// root's own executable name, or an executable under the root's folder.</summary>
    public static bool IsOwnHelper(ProcessSample descendant, ProcessSample root)
    {
        ArgumentNullException.ThrowIfNull(descendant);
        ArgumentNullException.ThrowIfNull(root);
        // Checked in order: known helper name, then the root's own executable name, then folder
        // containment.
        if (HelperExes.Contains(descendant.ExeName))
        {
            return true;
        }
        if (string.Equals(descendant.ExeName, root.ExeName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A missing, blank or relative path on either side means not a helper unless a name
        // matched above.
        if (Folder(root.Path) is not { } rootFolder || Folder(descendant.Path) is not { } folder)
        {
            return false;
        }
        // A root under the Windows folder shares its folder with everything there.
        if (Under(rootFolder, Windir))
        {
            return false;
        }
        // C:\Apps\X\x.exe owns C:\Apps\X\bin\y.exe but not C:\Apps\Xy\z.exe, because Under
        // requires a separator after the root folder.
        return Under(folder, rootFolder);
    }

    /// <summary>Drops a lone working signal for an app that has not been engaged for
    /// <see cref="BusyUnusedAfter"/> and whose disk I/O stays below
    /// <see cref="BusyUnusedIoBytesPerMinute"/>.</summary>
    private bool DropsWorkingLocked(AppGroup group, ProcessSample? consoleHost, InUseReason why, DateTime nowUtc)
    {
        // Any flag besides Working, JustSeen included, keeps the verdict, and so does a known
        // console host.
        if (why != InUseReason.Working || consoleHost is not null)
        {
            return false;
        }
        // A gap this long means the tick was not running (suspend or observation restart),
        // so engagement cannot be proven current.
        if (_last is not { } lastNow || nowUtc - lastNow > MaxGap || nowUtc < lastNow)
        {
            return false;
        }
        var root = group.Root.Id;
        // No engagement record means the root was not a candidate at the last Observe, and the
        // verdict stands; so does engagement within the last 30 minutes.
        if (!_engagedAt.TryGetValue(root, out var engaged) || nowUtc - engaged < BusyUnusedAfter)
        {
            return false;
        }
        // Backups, syncs and downloads keep the working set hot, so steady I/O keeps
        // the app counted as in use.
        if (!_io.TryGetValue(root, out var io))
        {
            return false;
        }
        var rate = 0.0;
        var looks = 0;
        // Only buckets within BusyUnusedAfter of now count toward the rate.
        foreach (var minute in io)
        {
            if (nowUtc - minute.Minute <= BusyUnusedAfter)
            {
                rate += minute.Sum;
                looks += minute.Looks;
            }
        }
        // Sum over looks is the mean bytes per second; times 60 gives bytes per minute. 9,000,000
        // over 900 looks is 10,000 B/s, or 600,000 B/min, which is under 1,048,576, so Working is
        // dropped. With no looks the verdict stands.
        return looks > 0 && rate / looks * 60 < BusyUnusedIoBytesPerMinute;
    }

    private static Queue<IoMinute> AddIo(Queue<IoMinute> io, IReadOnlyList<TreeProcess> tree, DateTime nowUtc)
    {
        // Helper processes' disk traffic is excluded.
        var bytes = tree.Where(t => !t.IsHelper).Sum(t => t.Process.DiskBytesPerSec);
        // Truncates to the start of the minute, keeping the Kind: 10:07:42 becomes 10:07:00.
        var minute = new DateTime(nowUtc.Ticks - nowUtc.Ticks % TimeSpan.TicksPerMinute, nowUtc.Kind);
        // A new bucket starts only when the minute changes; otherwise the latest bucket
        // accumulates.
        if (io.Count == 0 || io.Last().Minute != minute)
        {
            io.Enqueue(new IoMinute(minute));
        }
        var current = io.Last();
        current.Sum += bytes;
        current.Looks++;
        // Older than the window is meaningless to the reader; bounded so a long run
        // cannot grow this per tick.
        while (io.Count > 0 && nowUtc - io.Peek().Minute > BusyUnusedAfter + TimeSpan.FromMinutes(1))
        {
            io.Dequeue();
        }
        return io;
    }

    /// <summary>
    /// Mutable bucket for one wall-clock minute: the summed per-second byte readings and how many
    /// readings were added.
    /// </summary>
    private sealed class IoMinute
    {
        public double Sum { get; set; }
        public int Looks { get; set; }
        public IoMinute(DateTime minute) => Minute = minute;
        public DateTime Minute { get; }
    }

    private bool IsDueLocked(DateTime nowUtc)
    {
        // Due with no earlier observation, after at least MinInterval, or when the clock moved
        // back.
        return _last is not { } last || nowUtc - last >= MinInterval || nowUtc < last;
    }

    /// <summary>Stamps each signal of the reason with the time it was seen.</summary>
    private void Mark(ProcessIdentity root, DateTime nowUtc, InUseReason why)
    {
        if (!_signal.TryGetValue(root, out var at))
        {
            // Allocated on the first signal for a root, with one slot per stamped flag bit.
            _signal[root] = at = new DateTime[SignalBits];
        }
        for (var bit = 0; bit < SignalBits; bit++)
        {
            // Only the low SignalBits flags can be stamped; any higher flag in why is ignored
            // here.
            if ((why & Bit(bit)) != 0)
            {
                at[bit] = nowUtc;
            }
        }
    }

    /// <summary>The signals whose stamp is still within <see cref="Hold"/>.</summary>
    private static InUseReason Held(DateTime[] at, DateTime nowUtc)
    {
        var reason = InUseReason.None;
        for (var bit = 0; bit < SignalBits; bit++)
        {
            // Held means stamped, no older than Hold, and not later than now.
            if (at[bit] != default && nowUtc - at[bit] <= Hold && nowUtc >= at[bit])
            {
                reason |= Bit(bit);
            }
        }
        return reason;
    }

    /// <summary>Number of signal kinds that are stamped.</summary>
    internal const int SignalBits = 7;

    /// <summary>
    /// Bit(0) is 1 and Bit(3) is 8.
    /// </summary>
    private static InUseReason Bit(int index) => (InUseReason)(1 << index);

    /// <summary>Per observation, not per sample: a process missing from some observations
    /// has its CPU averaged over the whole window.</summary>
    private double AverageCorePercent(ProcessSample p, Dictionary<ProcessIdentity, List<(DateTime At, double Core)>> cpu)
    {
        // With 30 observations in the window and a process sampled in 10 of them at 6 each, the
        // sum 60 over 30 is 2, which on 4 cores is 8 core-percent. A process with no series
        // averages 0.
        return cpu.TryGetValue(p.Id, out var series) && _observations.Count > 0
            ? series.Sum(s => s.Core) / _observations.Count * _cores
            : 0;
    }

    private static Dictionary<int, List<ProcessSample>> ChildrenOf(IReadOnlyList<ProcessSample> processes)
    {
        var children = new Dictionary<int, List<ProcessSample>>();
        foreach (var process in processes)
        {
            // A process listing itself as its parent is left out of the child map.
            if (process.ParentPid != process.Id.Pid)
            {
                if (!children.TryGetValue(process.ParentPid, out var kids))
                {
                    children[process.ParentPid] = kids = [];
                }
                kids.Add(process);
            }
        }
        return children;
    }

    private static List<TreeProcess> Tree(AppGroup group, Dictionary<int, List<ProcessSample>> children)
    {
        var tree = new List<TreeProcess>();
        var visited = new HashSet<ProcessIdentity>();
        var queue = new Queue<ProcessSample>();
        foreach (var member in group.Members)
        {
            // Members seed the walk with IsMember set; a duplicate member identity is added once.
            if (visited.Add(member.Id))
            {
                tree.Add(new TreeProcess(member, true, false));
                queue.Enqueue(member);
            }
        }
        while (queue.Count > 0)
        {
            var process = queue.Dequeue();
            if (!children.TryGetValue(process.Id.Pid, out var kids))
            {
                continue;
            }
            foreach (var child in kids)
            {
                // A parent cannot start after its child (same pid deeper in the chain
                // means pid reuse, not kinship).
                if (child.Id.StartTimeUtc < process.Id.StartTimeUtc || !visited.Add(child.Id))
                {
                    continue;
                }
                // Descendants are judged as helpers against the group's root, not their direct
                // parent.
                tree.Add(new TreeProcess(child, false, IsOwnHelper(child, group.Root)));
                queue.Enqueue(child);
            }
        }
        return tree;
    }

    /// <summary>Swaps in the fresh observation's copies of the group's processes, so
    /// per-process verdicts see the current facts rather than the planning pass's.</summary>
    private static AppGroup Refreshed(AppGroup group, IReadOnlyList<ProcessSample> fresh)
    {
        // Without the root in the fresh observation the group stays as it was.
        if (fresh.FirstOrDefault(p => p.Id == group.Root.Id) is not { } root)
        {
            return group;
        }
        var ids = group.Members.Select(m => m.Id).ToHashSet();
        // Members missing from the fresh table drop out; the root comes first and the rest keep
        // the fresh table's order.
        return group with
        {
            Root = root,
            Members = fresh.Where(p => ids.Contains(p.Id) && p.Id != root.Id).Prepend(root).ToList(),
        };
    }

    /// <summary>Folder of an executable path: the item's parent, never the item.</summary>
    private static string? Folder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            // Surrounding whitespace and quotes are stripped, and a \\?\ long-path prefix is
            // removed.
            var full = path.Trim().Trim('"');
            if (full.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                full = full[4..];
            }
            // Relative paths give null, and a trailing backslash is trimmed: C:\Apps\X\x.exe gives
            // C:\Apps\X.
            return Path.IsPathFullyQualified(full) ? Path.GetDirectoryName(full)?.TrimEnd('\\') : null;
        }
        catch (Exception)
        {
            // Any parsing failure is treated as no folder, which makes the folder test fail.
            return null;
        }
    }

    private static bool Under(string dir, string root)
    {
        // C:\Apps\X matches itself and C:\Apps\X\bin, but not C:\Apps\Xy.
        return dir.Equals(root, StringComparison.OrdinalIgnoreCase)
            || dir.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
