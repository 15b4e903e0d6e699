/*
 * Records bundling one system reading with per-process samples and application groups, each group
 * storing its totals beside its root and members.
 */
namespace FreeMyMemory.Core.Model;

public sealed record MetricsSnapshot(
    DateTime TakenUtc,
    SystemMetrics System,
    IReadOnlyList<ProcessSample> Processes,
    IReadOnlyList<AppGroup> Groups)
{
    /// <summary>
    /// Leaving it out of an initializer gives an empty array rather than null.
    /// </summary>
    public IReadOnlyList<VirtualPcUsage> VirtualPcs { get; init; } = Array.Empty<VirtualPcUsage>();
}

public sealed record VirtualPcUsage(string Key, string Name, long Bytes);

public sealed record AppGroup(
    string Key,
    ProcessSample Root,
    IReadOnlyList<ProcessSample> Members,
    long TotalPrivateBytes,
    double TotalCpuPercent,
    double TotalDiskBytesPerSec,
    double TotalGpuPercent,
    int TotalWindows);
