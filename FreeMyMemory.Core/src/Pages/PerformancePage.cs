/*
 * Folds one SystemMetrics snapshot into the tiles the Performance page draws, and cuts history
 * series down to the chosen window. Build is the entry point. It replaces null collections with
 * empty ones, sends every percent through Pct and every rate through NonNegative, splits disk
 * names with ParseDiskInstance, marks and sorts adapters, and sums them with NetTotals. The
 * history helpers form a chain: Duration feeds Points, and Points feeds Window. Every member is
 * static and holds no state, so the calls can come in any order.
 */
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Pages;

// Pure adapter folding the live SystemMetrics into readable tiles. Percents that arrive as NaN become zero, since a
// counter can return NaN on its first reading. Virtual adapters are recognised by name for the hide toggle. Disk
// instances are split into the device and the drive letters it serves. The GPU is carried through only when a sample
// exists. Nothing here knows about the window, the timer or the alert; that is the shell's half. Keeping it pure means
// percent escaping, virtual adapter recognition, disk instance parsing and the history window can be tested.

/// <summary>Pure adapter from <see cref="SystemMetrics"/> to what the Performance page draws.</summary>
public static class PerformancePage
{
    /// <summary>Interface name fragments that mark a virtual adapter, matched by substring ignoring case.</summary>
    public static readonly IReadOnlyList<string> VirtualAdapterMarkers =
        ["Hyper-V Virtual Ethernet Adapter", "Hyper-V Virtual Switch Extension", "vEthernet"];

    /// <summary>
    /// Builds each tile from the snapshot and does not keep it; a null snapshot throws rather than
    /// producing empty tiles.
    /// </summary>
    public static PerformanceTiles Build(SystemMetrics s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A null core list becomes an empty list, and a negative uptime is raised to zero.
        var cpu = new CpuTile(Pct(s.CpuPercent), (s.CorePercents ?? Array.Empty<double>()).Select(Pct).ToList(), NonNegative(s.CpuGhz), s.Uptime < TimeSpan.Zero ? TimeSpan.Zero : s.Uptime);
        // The memory percent is computed here rather than read from the snapshot, so a zero total
        // gives 0 instead of dividing by zero; for example, 6 GiB used of 16 GiB gives 6/16*100 =
        // 37.5.
        var memory = new MemoryTile(
            s.TotalBytes > 0 ? Pct(s.UsedBytes / (double)s.TotalBytes * 100) : 0,
            Math.Max(0, s.TotalBytes), Math.Max(0, s.UsedBytes), Math.Max(0, s.AvailableBytes),
            Math.Max(0, s.CommittedBytes), Math.Max(0, s.CommitLimitBytes), Math.Max(0, s.CachedBytes), Math.Max(0, s.CompressedBytes));
        var disks = (s.Disks ?? Array.Empty<DiskSample>()).Select(d =>
        {
            // For the instance "0 C: D:" the device is "0" and the volume is "C: D:"; the
            // untouched name stays on the tile as its key.
            var (device, volume) = ParseDiskInstance(d.Name);
            return new DiskTile(d.Name, device, volume, Pct(d.ActivePercent), NonNegative(d.ReadBps), NonNegative(d.WriteBps));
        }).ToList();
        // Non-virtual adapters sort before virtual ones (false before true), then by name ignoring
        // case.
        var nets = (s.Nets ?? Array.Empty<NetSample>()).Select(n => new NetTile(n.Name, NonNegative(n.SendBps), NonNegative(n.RecvBps), IsVirtualAdapter(n.Name)))
            .OrderBy(n => n.IsVirtual).ThenBy(n => n.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // Summing the sorted list gives the same totals as the unsorted one, because the order
        // does not matter to a sum.
        var (netSent, netRecv) = NetTotals(nets);
        // No GPU sample means no GPU tile at all; a temperature that is NaN or infinite becomes
        // null rather than a number.
        GpuTile? gpu = s.Gpu is null ? null : new GpuTile(
            Pct(s.Gpu.Percent),
            Math.Max(0, s.Gpu.DedicatedUsed), Math.Max(0, s.Gpu.DedicatedTotal), Math.Max(0, s.Gpu.SharedUsed),
            s.Gpu.TempC is { } c && double.IsFinite(c) ? (double?)c : null)
        {
            // Null engines and engines with a blank type are dropped, and each remaining percent
            // goes through the same Pct escape as the CPU.
            Engines = (s.Gpu.Engines ?? Array.Empty<GpuEngineUsage>())
                .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.EngineType))
                .Select(e => new GpuEngineUsage(e.EngineType, Pct(e.Percent))).ToList()
        };
        return new PerformanceTiles(cpu, memory, disks, nets, netSent, netRecv, gpu);
    }

    /// <summary>True when the interface name marks it as a virtual adapter. Shared with the totals so the filtered
    /// table and the totals cannot disagree about what is virtual.</summary>
    public static bool IsVirtualAdapter(string? name) =>
        name is not null && VirtualAdapterMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Bytes per second summed over the non-virtual interfaces, so the totals leave out the adapters the
    /// user can filter away.</summary>
    public static (double Sent, double Received) NetTotals(IEnumerable<NetTile> nets)
    {
        // A null sequence yields (0, 0).
        double sent = 0, recv = 0;
        foreach (var n in nets ?? Array.Empty<NetTile>())
        {
            // The name is checked again as well as the flag, so a tile built elsewhere with
            // IsVirtual false but named "vEthernet (Default Switch)" still stays out; for example,
            // "Ethernet" sending 1000 plus that adapter sending 500 gives a sent total of 1000.
            if (!n.IsVirtual && !IsVirtualAdapter(n.Key)) { sent += NonNegative(n.SendBps); recv += NonNegative(n.RecvBps); }
        }
        return (sent, recv);
    }

    /// <summary>Splits a disk counter instance name such as "0 C: D:" at its first space into the device and the
    /// volumes it serves. A name with no space (the "_Total" row) comes back unsplit with no volume.</summary>
    public static (string Raw, string? Volume) ParseDiskInstance(string? name)
    {
        // A null name becomes empty; after trimming, " 0 C: " becomes "0 C:", with its space at
        // index 1.
        var raw = (name ?? "").Trim();
        var space = raw.IndexOf(' ');
        // No space found gives the whole trimmed name back with a null volume, which also covers
        // an empty name.
        if (space <= 0) return (raw, null);
        var volume = raw[(space + 1)..].Trim();
        // If nothing is left after the space, the volume is null rather than empty.
        return (raw[..space], volume.Length == 0 ? null : volume);
    }

    /// <summary>How much history each window covers.</summary>
    public static TimeSpan Duration(HistoryWindow w) =>
        w == HistoryWindow.FiveMinutes ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(60);

    /// <summary>Points needed to fill a window at the interval samples arrive on. Rounded up so a final partial
    /// interval still shows, with a floor of two because a single point is not a series and a cap of 600 points as a
    /// memory bound.</summary>
    public static int Points(HistoryWindow w, TimeSpan interval)
    {
        // A zero or negative interval is treated as one second, so the division below cannot blow
        // up.
        var seconds = interval > TimeSpan.Zero ? interval.TotalSeconds : 1;
        // The 1e-9 keeps a quotient that lands a hair above a whole number from rounding up an
        // extra point. Some traced values: 5 minutes at 1 s gives 300 points, 60 s at 7 s gives
        // ceil(8.57) = 9, 60 s at 60 s gives 1 and is raised to 2, and 5 minutes at 0.4 s gives
        // 750 and is capped to 600.
        return Math.Clamp((int)Math.Ceiling(Duration(w).TotalSeconds / seconds - 1e-9), 2, History.DefaultCapacity);
    }

    /// <summary>The most recent points a window keeps from a longer series, in order. Holds only the points the
    /// series has rather than padding it.</summary>
    public static IReadOnlyList<double> Window(IReadOnlyList<double>? values, HistoryWindow w, TimeSpan interval)
    {
        // A null or empty series gives an empty array.
        if (values is null || values.Count == 0) return Array.Empty<double>();
        var count = Points(w, interval);
        // A series no longer than the window is returned as the same instance, not copied.
        if (values.Count <= count) return values;
        // With 10 values and a window of 4, start is 6, so values 6 through 9 are kept, oldest
        // first.
        var start = values.Count - count;
        var kept = new double[count];
        for (var i = 0; i < count; i++) kept[i] = values[start + i];
        return kept;
    }

    /// <summary>The resource key for a known GPU engine's display label, or null for an engine this build has no
    /// label for, in which case a reader of the page keeps showing the engine key itself.</summary>
    public static string? EngineLabelKey(string engineType)
    {
        // Matching ignores case, and the key uses the known list's own spelling, not the caller's
        // casing.
        var match = SystemMetricsReader.KnownEngineTypes
            .FirstOrDefault(k => string.Equals(k, engineType, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : "Perf_Gpu_Engine_" + match;
    }

    // Percentages can arrive NaN on a counter's first reading, and clamping NaN leaves NaN. Escape to zero here so
    // the live numbers, the bars and the chart all read the same value.
    private static double Pct(double v) => SystemMetricsReader.ClampPercent(double.IsFinite(v) ? v : 0);

    // Throughput likewise: anything not finite or not positive reads as zero.
    private static double NonNegative(double v) => double.IsFinite(v) && v > 0 ? v : 0;
}
