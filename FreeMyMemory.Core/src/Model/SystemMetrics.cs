/*
 * A positional record holding one reading of system-wide memory, processor, per-core, disk,
 * network, graphics and uptime values, compared by value.
 */
namespace FreeMyMemory.Core.Model;

public sealed record SystemMetrics(
    long TotalBytes,
    long UsedBytes,
    long AvailableBytes,
    long CommittedBytes,
    long CommitLimitBytes,
    long CachedBytes,
    long CompressedBytes,
    double CpuPercent,
    IReadOnlyList<double> CorePercents,
    double CpuGhz,
    TimeSpan Uptime,
    IReadOnlyList<DiskSample> Disks,
    IReadOnlyList<NetSample> Nets,
    GpuSample? Gpu);
