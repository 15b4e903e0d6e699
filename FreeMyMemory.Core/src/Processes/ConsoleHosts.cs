/*
 * Knows the console and terminal hosts (the processes that own a console program's window) and
 * finds the host a windowless console group runs in, by walking up from the group's root through
 * its live parents. Pure.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>Console and terminal hosts, and which one a console group runs in.</summary>
public static class ConsoleHosts
{
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "conhost.exe", "openconsole.exe", "windowsterminal.exe",
    };

    /// <summary>Whether the exe is a console or terminal host.</summary>
    public static bool IsHost(string? exe) => exe is not null && Hosts.Contains(exe);

    /// <summary>The processes by pid; the first of a repeated pid wins.</summary>
    public static IReadOnlyDictionary<int, ProcessSample> ByPid(IEnumerable<ProcessSample> processes)
    {
        var byPid = new Dictionary<int, ProcessSample>();
        foreach (var p in processes) byPid.TryAdd(p.Id.Pid, p);
        return byPid;
    }

    /// <summary>
    /// The host whose window a windowless group runs in: the outermost of the console hosts
    /// directly above its root (Windows Terminal above its OpenConsole, say). Null for a group
    /// with a window of its own, a group that is itself a host, or one no host started.
    /// </summary>
    public static ProcessSample? FindHost(AppGroup group, IReadOnlyDictionary<int, ProcessSample> byPid)
    {
        if (group.TotalWindows > 0 || IsHost(group.Root.ExeName)) return null;
        ProcessSample? host = null;
        var p = group.Root;
        for (var steps = 0; steps < byPid.Count && ParentOf(p, byPid) is { } parent && IsHost(parent.ExeName); steps++)
            host = p = parent;
        return host;
    }

    /// <summary>The live parent: present, not the process itself, and started no later.</summary>
    internal static ProcessSample? ParentOf(ProcessSample p, IReadOnlyDictionary<int, ProcessSample> byPid) =>
        p.ParentPid != p.Id.Pid && byPid.TryGetValue(p.ParentPid, out var parent)
            && parent.Id != p.Id && parent.Id.StartTimeUtc <= p.Id.StartTimeUtc
            ? parent : null;
}
