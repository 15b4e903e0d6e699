/*
 * Immutable GPU readings with an optional temperature and a per-engine usage list.
 */
namespace FreeMyMemory.Core.Model;

public sealed record GpuSample(
    double Percent,
    long DedicatedUsed,
    long DedicatedTotal,
    long SharedUsed,
    double? TempC)
{
    /// <summary>
    /// Empty unless set by an object initializer.
    /// </summary>
    public IReadOnlyList<GpuEngineUsage> Engines { get; init; } = Array.Empty<GpuEngineUsage>();
}

public sealed record GpuEngineUsage(string EngineType, double Percent);
