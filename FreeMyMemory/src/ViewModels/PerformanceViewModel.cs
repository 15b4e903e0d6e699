/*
 * Drives the performance page. Each snapshot raised by the main model is turned into tile data by
 * PerformancePage.Build. That data is paired with the host sampler's history, cut to the selected
 * span, and merged into Tiles by key through KeyedSync.Apply, so tiles already shown are updated
 * in place. The constructor subscribes once; OnShown and OnHidden only decide whether incoming
 * snapshots are applied. OnShown and a span change both repaint at once from LatestSnapshot, and
 * the first apply switches the page out of its waiting state.
 */
using System.Collections.ObjectModel;
using FreeMyMemory.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// The Performance page — one tile per monitored counter (device/Task Manager style):
/// a card + sparkline + the current reading, grouped as CPU / Memory / Disk(s) / Network cards / GPU.
///
/// The tile set changes over time as devices come and go, so the list is reconciled
/// rather than rebuilt: a tile keeps its identity from the moment it first appears
/// until its device is gone.
///
/// The tiles are held in an <c>ObservableCollection</c>, with a <c>Dictionary</c>
/// by key beside it.
/// </summary>
public sealed class PerformanceViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Lookup of tiles by key, handed to KeyedSync.Apply together with Tiles on every apply.
    /// </summary>
    private readonly Dictionary<string, PerfTileViewModel> _byKey = new();
    /// <summary>The selected span, <see cref="HistoryWindow.Fine"/> by default.</summary>
    private HistoryWindow _window;
    /// <summary>
    /// Set by OnShown and cleared by OnHidden; while false, snapshots from the event are dropped,
    /// but the latest one stays reachable through LatestSnapshot.
    /// </summary>
    private bool _active;

    /// <summary>The tiles, in display order.</summary>
    public ObservableCollection<PerfTileViewModel> Tiles { get; } = [];

    /// <summary>
    /// Creates the page model and keeps it subscribed for the whole session. Snapshots
    /// are applied only while the page is shown.
    /// </summary>
    public PerformanceViewModel(MainViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        // The handler stays attached for the main model's lifetime, and the _active check is the
        // only thing that skips work while the page is hidden.
        main.SnapshotArrived += (_, s) => { if (_active) Apply(s); };
    }

    /// <summary>Whether a snapshot has been applied yet.</summary>
    public bool HasData
    {
        get;
        private set
        {
            // IsWaiting is derived from HasData, so its change is raised only when HasData really
            // changed.
            if (SetProperty(ref field, value)) OnPropertyChanged(nameof(IsWaiting));
        }
    }

    /// <summary>The opposite of <see cref="HasData"/>.</summary>
    public bool IsWaiting => !HasData;

    /// <summary>Upload and download together, under the network group.</summary>
    public string NetTotal { get; private set => SetProperty(ref field, value); } = "";

    /// <summary>The 60-second span is selected.</summary>
    public bool Is60Seconds
    {
        get => _window == HistoryWindow.Fine;
        // Setting false does nothing, so the span changes only when the other option is set true.
        set { if (value) SetWindow(HistoryWindow.Fine); }
    }

    /// <summary>The five-minute span is selected.</summary>
    public bool Is5Minutes
    {
        get => _window == HistoryWindow.FiveMinutes;
        set { if (value) SetWindow(HistoryWindow.FiveMinutes); }
    }

    /// <summary>Seeds the first paint from the most recent snapshot.</summary>
    public void OnShown()
    {
        _active = true;
        // With no snapshot yet, nothing is applied and HasData stays false, leaving the page
        // waiting until the event fires.
        if (_main.LatestSnapshot is { } snapshot)
            Apply(snapshot);
    }

    /// <summary>Stops applying snapshots. The subscription itself stays.</summary>
    public void OnHidden() => _active = false;

    private void SetWindow(HistoryWindow w)
    {
        // Returning early avoids raising notifications and refilling every tile for a selection
        // that changes nothing.
        if (_window == w) return;
        _window = w;
        // Both flags are raised because choosing one span deselects the other.
        OnPropertyChanged(nameof(Is60Seconds));
        OnPropertyChanged(nameof(Is5Minutes));
        // Repaints at once with the new span instead of waiting for the next snapshot; this runs
        // whether or not the page is shown.
        if (_main.LatestSnapshot is { } snapshot) Apply(snapshot);
    }

    /// <summary>
    /// Reconciles the collection with the tiles present now, keeping existing tiles by key.
    /// </summary>
    private void Apply(MetricsSnapshot snapshot)
    {
        var tiles = PerformancePage.Build(snapshot.System);
        var sampler = _main.Host.Metrics;
        var interval = sampler.Interval;
        // Points is the graph length for this span at the sampler's interval, and every tile
        // receives it as Capacity.
        var points = PerformancePage.Points(_window, interval);

        // A missing history gives null values, which are passed on to PerformancePage.Window as
        // they are.
        static IReadOnlyList<double> Window(History? h, HistoryWindow w, TimeSpan interval)
            => PerformancePage.Window(h?.Values, w, interval);

        // Each entry pairs a stable key with a deferred fill, so KeyedSync.Apply can run it on
        // either a new or a reused tile. CPU and memory are always present. Disks and cards are
        // keyed by prefix plus device key, so the same device maps to the same tile across
        // snapshots. The GPU entry is added only when tiles.Gpu is set.
        var wanted = new List<(string Key, Action<PerfTileViewModel> Fill)>
        {
            ("cpu", t => FillCpu(t, tiles.Cpu, Window(sampler.CpuHistory, _window, interval))),
            ("memory", t => FillMemory(t, tiles.Memory, Window(sampler.MemoryHistory, _window, interval))),
        };
        // GetValueOrDefault yields null for a disk that has no history yet.
        var disks = sampler.DiskHistory;
        foreach (var d in tiles.Disks)
            wanted.Add(($"disk:{d.Key}", t => FillDisk(t, d,
                Window(disks.GetValueOrDefault(d.Key), _window, interval))));
        var nets = sampler.NetHistory;
        foreach (var n in tiles.Nets)
            wanted.Add(($"net:{n.Key}", t => FillNet(t, n,
                Window(nets.GetValueOrDefault(n.Key), _window, interval))));
        // Copied to a local so the fill captures the value already checked for null.
        var gpu = tiles.Gpu;
        if (gpu is not null)
            wanted.Add(("gpu", t => FillGpu(t, gpu, Window(sampler.GpuHistory, _window, interval))));

        // New tiles get Capacity in the initializer and are then filled; reused tiles have
        // Capacity set again before filling, because a span change alters the point count.
        KeyedSync.Apply(Tiles, _byKey, wanted, w => w.Key,
            w => { var tile = new PerfTileViewModel(w.Key) { Capacity = points }; w.Fill(tile); return tile; },
            (tile, w) => { tile.Capacity = points; w.Fill(tile); });

        // The network total sits under the group, not on any one tile.
        NetTotal = tiles.Nets.Count == 0 ? ""
            : Text.F(Strings.Perf_Net_Total,
                Format.Rate(tiles.NetSendTotalBps), Format.Rate(tiles.NetRecvTotalBps));
        // Set last, so IsWaiting clears only after the tiles and the network total are in place.
        HasData = true;
    }

    private static void FillCpu(PerfTileViewModel t, CpuTile c, IReadOnlyList<double> graph)
    {
        t.Title = Strings.Perf_Cpu_Title;
        t.Headline = Format.Percent(c.Percent);
        // Speed shows the not-available text whenever Ghz is zero or below.
        t.Details =
        [
            new(Strings.Perf_Cpu_Speed, c.Ghz > 0 ? Text.F(Strings.Perf_Cpu_Ghz, c.Ghz) : Strings.Perf_NotAvailable),
            new(Strings.Perf_Cpu_Uptime, Uptime(c.Uptime)),
        ];
        t.Cores = c.Cores;
        // Percentage graphs use a fixed scale from 0 to 100.
        t.Maximum = 100;
        t.Values = graph;
    }

    private static void FillMemory(PerfTileViewModel t, MemoryTile m, IReadOnlyList<double> graph)
    {
        t.Title = Strings.Perf_Memory_Title;
        t.Headline = Format.Percent(m.Percent);
        t.Details =
        [
            new(Strings.Perf_Memory_InUse,
                Text.F(Strings.Perf_Memory_Headline, Format.Bytes(m.UsedBytes), Format.Bytes(m.TotalBytes))),
            new(Strings.Perf_Memory_Available, Format.Bytes(m.AvailableBytes)),
            new(Strings.Perf_Memory_Committed,
                Text.F(Strings.Perf_OfTotal, Format.Bytes(m.CommittedBytes), Format.Bytes(m.CommitLimitBytes))),
            new(Strings.Perf_Memory_Cached, Format.Bytes(m.CachedBytes)),
            new(Strings.Perf_Memory_Compressed, Format.Bytes(m.CompressedBytes)),
        ];
        t.Maximum = 100;
        t.Values = graph;
    }

    private static void FillDisk(PerfTileViewModel t, DiskTile d, IReadOnlyList<double> graph)
    {
        // Letters being null selects the title form that carries only the disk number.
        t.Title = d.Letters is null
            ? Text.F(Strings.Perf_Disk_TitleNoLetters, d.Number)
            : Text.F(Strings.Perf_Disk_Title, d.Number, d.Letters);
        t.Headline = Format.Percent(d.ActivePercent);
        t.Details =
        [
            new(Strings.Perf_Disk_Active, Format.Percent(d.ActivePercent)),
            new(Strings.Perf_Disk_Read, Format.Rate(d.ReadBps)),
            new(Strings.Perf_Disk_Write, Format.Rate(d.WriteBps)),
        ];
        t.Maximum = 100;
        t.Values = graph;
    }

    private static void FillNet(PerfTileViewModel t, NetTile n, IReadOnlyList<double> graph)
    {
        // The card's key doubles as its title.
        t.Title = n.Key;
        t.Headline = Text.F(Strings.Perf_Net_Headline, Format.Rate(n.SendBps), Format.Rate(n.RecvBps));
        t.Details =
        [
            new(Strings.Perf_Net_Send, Format.Rate(n.SendBps)),
            new(Strings.Perf_Net_Receive, Format.Rate(n.RecvBps)),
        ];
        // Note is set to null for non-virtual cards, so a reused tile does not keep an earlier
        // note.
        t.Note = n.IsVirtual ? Strings.Perf_Net_Virtual : null;
        // Scaled to its own best recent rate — a card that quotes another card's scale reads as noise.
        t.Maximum = double.NaN;
        t.Values = graph;
    }

    private static void FillGpu(PerfTileViewModel t, GpuTile g, IReadOnlyList<double> graph)
    {
        t.Title = Strings.Perf_Gpu_Title;
        t.Headline = Format.Percent(g.Percent);

        // Dedicated memory shows used of total only when the total is above zero, otherwise just
        // the used bytes. Temperature is added only when ShowTemperature is set.
        List<PerfDetail> details =
        [
            new(Strings.Perf_Gpu_Dedicated, g.DedicatedTotalBytes > 0
                ? Text.F(Strings.Perf_OfTotal, Format.Bytes(g.DedicatedUsedBytes),
                    Format.Bytes(g.DedicatedTotalBytes))
                : Format.Bytes(g.DedicatedUsedBytes)),
            new(Strings.Perf_Gpu_Shared, Format.Bytes(g.SharedUsedBytes)),
        ];
        if (g.ShowTemperature)
            details.Add(new(Strings.Perf_Gpu_Temp, Text.F(Strings.Perf_Gpu_TempValue, g.TempC)));
        t.Details = details;

        // Each engine is labelled with its localized text when EngineLabelKey knows the type and
        // the lookup returns text, and with the raw type otherwise. Its graph is a single point
        // holding the current percent.
        t.Engines = g.Engines.Select(e =>
        {
            var key = PerformancePage.EngineLabelKey(e.EngineType);
            return new PerfEngine(key is null ? e.EngineType : (Text.Get(key) ?? e.EngineType),
                Format.Percent(e.Percent), [e.Percent]);
        }).ToList();
        t.Maximum = 100;
        t.Values = graph;
    }

    // Days appear only once the uptime reaches a whole day.
    private static string Uptime(TimeSpan u) => u.Days > 0
        ? Text.F(Strings.Perf_Uptime_Days, u.Days, u.Hours, u.Minutes, u.Seconds)
        : Text.F(Strings.Perf_Uptime, u.Hours, u.Minutes, u.Seconds);
}
