/*
 * The service records and seams that actions and pages use: one service's facts, the service
 * control seam, and the restore point taken before a service is kept off.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Services;

/// <summary>One Windows service; Pid is its host process while it runs.</summary>
public sealed record ServiceInfo(
    string Name,
    string DisplayName,
    string? Description,
    ServiceStartType StartType,
    bool IsRunning,
    int? Pid,
    string? ImagePath);

/// <summary>Reads and changes Windows services.</summary>
public interface IServiceRepository
{
    /// <summary>All services, read fresh on each call.</summary>
    IReadOnlyList<ServiceInfo> List();

    /// <summary>Stops a service, waiting up to <paramref name="timeout"/>.</summary>
    void Stop(string name, TimeSpan timeout);

    /// <summary>The service's current start type.</summary>
    ServiceStartType GetStartType(string name);

    /// <summary>Changes the service's start type.</summary>
    void SetStartType(string name, ServiceStartType type);

    /// <summary>The running services that depend on this one, in the order they must stop.</summary>
    IReadOnlyList<ServiceInfo> RunningDependents(string name);
}

/// <summary>What asking for a restore point came to.</summary>
public enum RestorePointResult
{
    Created,
    ReusedRecent,
    SystemRestoreOff,
    Failed,
}

/// <summary>Creates a system restore point.</summary>
public interface IRestorePointService
{
    /// <summary>Creates a restore point with the given description.</summary>
    Task<RestorePointResult> CreateAsync(string description);
}
