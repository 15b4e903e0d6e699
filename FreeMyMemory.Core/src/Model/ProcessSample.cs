namespace FreeMyMemory.Core.Model;

/// <summary>Single point-in-time metrics for a process.</summary>
public sealed record ProcessSample(
    ProcessIdentity Id,
    int ParentPid,
    string ExeName,
    string Path,
    long PrivateBytes,
    long WorkingSetBytes,
    double CpuPercent,
    double DiskBytesPerSec,
    double GpuPercent,
    int VisibleWindowCount,
    int SessionId,
    bool IsCritical);
