/*
 * The one source of live figures. Every interval it takes a snapshot from its source, keeps it as
 * Latest, appends to the histories the Performance page draws (CPU %, memory % in use, GPU %, each
 * disk's active % and each network card's rate) and raises SnapshotReady on a pool thread. The
 * real source samples the processes (with each one's GPU use), reads the machine, groups the
 * processes into apps and adds the running guests; the demo hands in its own source and a seed
 * for the histories instead. Ticks never overlap, a throwing handler stops neither the others nor
 * the sampler, and while paused nothing is taken or published.
 */
using System.Collections.Concurrent;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Metrics;

/// <summary>Takes a snapshot every interval and publishes it.</summary>
public sealed class MetricsSampler : IDisposable
{
    private readonly Func<DateTime, MetricsSnapshot> _source;
    /// <summary>The readers the real source owns; null for a handed-in source.</summary>
    private readonly IDisposable? _owned;
    private readonly object _tickGate = new();
    private readonly object _timerGate = new();
    private readonly ConcurrentDictionary<string, History> _disks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, History> _nets = new(StringComparer.Ordinal);
    private Timer? _timer;
    private TimeSpan _interval;
    private volatile bool _paused;
    private volatile bool _disposed;
    private volatile MetricsSnapshot? _latest;
    private volatile History? _gpu;

    /// <summary>Samples this machine every <paramref name="interval"/>.</summary>
    public MetricsSampler(TimeSpan interval, Catalog catalog)
    {
        _interval = interval;
        var processes = new ProcessSampler(catalog);
        var system = new SystemMetricsReader();
        _owned = system;
        CommandLines = new CommandLineCache(ProcessCommandLineReader.ReadFresh);
        var browserRoots = ProcessGrouper.BrowserRoots(CommandLines.Read);
        _source = now =>
        {
            var metrics = system.Read();
            var gpu = system.GpuByPid;
            var sampled = processes.Sample()
                .Select(p => gpu.TryGetValue(p.Id.Pid, out var g) ? p with { GpuPercent = g } : p)
                .ToList();
            return new MetricsSnapshot(now, metrics, sampled, ProcessGrouper.Group(sampled, browserRoots))
            {
                VirtualPcs = system.VirtualPcs,
            };
        };
    }

    /// <summary>
    /// Ticks on <paramref name="source"/> (called with the current UTC time) instead of this
    /// machine, with histories seeded from <paramref name="historySeed"/> (oldest first) and
    /// command lines from <paramref name="commandLine"/>. Creates no Windows reader.
    /// </summary>
    public MetricsSampler(TimeSpan interval, Func<DateTime, MetricsSnapshot> source,
        IEnumerable<SystemMetrics> historySeed, Func<ProcessIdentity, string?> commandLine)
    {
        _interval = interval;
        _source = source;
        CommandLines = new CommandLineCache(commandLine);
        foreach (var m in historySeed) Append(m);
    }

    /// <summary>Raised after each snapshot, off the UI thread.</summary>
    public event Action<MetricsSnapshot>? SnapshotReady;

    /// <summary>The last snapshot taken; null before the first.</summary>
    public MetricsSnapshot? Latest => _latest;

    /// <summary>Command lines of the sampled processes, read once per process.</summary>
    public CommandLineCache CommandLines { get; }

    /// <summary>CPU % in use.</summary>
    public History CpuHistory { get; } = new();

    /// <summary>Memory % in use.</summary>
    public History MemoryHistory { get; } = new();

    /// <summary>GPU %; null until a reading has a GPU.</summary>
    public History? GpuHistory => _gpu;

    /// <summary>Active % per disk, keyed by DiskSample.Name.</summary>
    public IReadOnlyDictionary<string, History> DiskHistory => _disks;

    /// <summary>Bytes per second sent and received per card, keyed by NetSample.Name.</summary>
    public IReadOnlyDictionary<string, History> NetHistory => _nets;

    /// <summary>Time between snapshots; a change applies from the next one.</summary>
    public TimeSpan Interval
    {
        get { lock (_timerGate) return _interval; }
        set
        {
            lock (_timerGate)
            {
                _interval = value;
                if (!_disposed) _timer?.Change(value, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>While true, nothing is taken or published.</summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>Takes the first snapshot at once and keeps ticking; a second call does nothing.</summary>
    public void Start()
    {
        lock (_timerGate)
        {
            if (_timer is not null || _disposed) return;
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    private void Tick()
    {
        // A tick still running makes this one give way.
        if (!Monitor.TryEnter(_tickGate)) return;
        try
        {
            if (_disposed || _paused) return;
            MetricsSnapshot snapshot;
            try { snapshot = _source(DateTime.UtcNow); }
            catch (Exception) { return; }
            CommandLines.Retain(snapshot.Processes);
            _latest = snapshot;
            Append(snapshot.System);
            if (SnapshotReady is not { } handlers) return;
            foreach (Action<MetricsSnapshot> handler in handlers.GetInvocationList())
            {
                try { handler(snapshot); }
                catch (Exception) { }
            }
        }
        finally
        {
            Monitor.Exit(_tickGate);
            lock (_timerGate)
                if (!_disposed) _timer?.Change(_interval, Timeout.InfiniteTimeSpan);
        }
    }

    private void Append(SystemMetrics m)
    {
        CpuHistory.Add(m.CpuPercent);
        MemoryHistory.Add(m.TotalBytes > 0 ? m.UsedBytes * 100d / m.TotalBytes : 0);
        if (m.Gpu is { } gpu) (_gpu ??= new History()).Add(gpu.Percent);
        foreach (var d in m.Disks) _disks.GetOrAdd(d.Name, _ => new History()).Add(d.ActivePercent);
        foreach (var n in m.Nets) _nets.GetOrAdd(n.Name, _ => new History()).Add(n.SendBps + n.RecvBps);
    }

    /// <summary>Stops ticking and frees the readers; a second call does nothing.</summary>
    public void Dispose()
    {
        lock (_timerGate)
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
        }
        // Waits out a tick in flight before its readers go.
        lock (_tickGate) _owned?.Dispose();
    }
}
