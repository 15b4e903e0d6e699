/*
 * Immutable records that hold one refresh of performance readings, with memory, disk, network and
 * graphics figures each in its own record and all gathered into PerformanceTiles.
 */
using FreeMyMemory.Core.Model;
using System;
using System.Collections.Generic;

namespace FreeMyMemory.Core.Pages
{
    public sealed record MemoryTile(double Percent, long TotalBytes, long UsedBytes, long AvailableBytes, long CommittedBytes, long CommitLimitBytes, long CachedBytes, long CompressedBytes);
    public sealed record DiskTile(string Key, string Number, string Letters, double ActivePercent, double ReadBps, double WriteBps);
    public sealed record NetTile(string Key, double SendBps, double RecvBps, bool IsVirtual);
    public sealed partial record GpuTile(double Percent, long DedicatedUsedBytes, long DedicatedTotalBytes, long SharedUsedBytes, double? TempC)
    {
        /// <summary>
        /// Unless an initializer sets it, Engines is an empty array rather than null, so callers
        /// can loop over it directly.
        /// </summary>
        public IReadOnlyList<GpuEngineUsage> Engines { get; init; } = Array.Empty<GpuEngineUsage>();
    }
    /// <summary>
    /// The network totals are stored as separate values and are not computed from Nets here.
    /// </summary>
    public sealed record PerformanceTiles(CpuTile Cpu, MemoryTile Memory, IReadOnlyList<DiskTile> Disks, IReadOnlyList<NetTile> Nets, double NetSendTotalBps, double NetRecvTotalBps, GpuTile Gpu);
}
