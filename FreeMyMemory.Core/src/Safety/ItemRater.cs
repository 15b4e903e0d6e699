/*
 * Rates live items: it gathers the facts a rating needs (visible windows, the critical flag,
 * whether the item is this program, the Microsoft signature, a startup entry's scope and the
 * services a process hosts) and asks the Rater. It holds no state of its own, so worker threads
 * may share it; Snapshot pins the window and service lists so one operation sees one view.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Paths;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Safety;

/// <summary>Rates processes, app groups, services and startup entries from live facts.</summary>
public sealed class ItemRater
{
    private readonly Rater _rater;
    private readonly ISignatureChecker _signatures;
    private readonly Func<IReadOnlyDictionary<int, int>> _windows;
    private readonly Func<IReadOnlyList<ServiceInfo>> _services;

    /// <summary>Reads the visible windows per pid and the services afresh on every rating.</summary>
    public ItemRater(Rater rater, ISignatureChecker signatures,
        Func<IReadOnlyDictionary<int, int>> visibleWindowsByPid, Func<IReadOnlyList<ServiceInfo>> services)
    {
        _rater = rater;
        _signatures = signatures;
        _windows = visibleWindowsByPid;
        _services = services;
    }

    /// <summary>The same rater reading its services from <paramref name="services"/>.</summary>
    public ItemRater WithServices(Func<IReadOnlyList<ServiceInfo>> services) => new(_rater, _signatures, _windows, services);

    /// <summary>A rater whose windows and services are read once, now, for one whole operation.</summary>
    public ItemRater Snapshot()
    {
        var windows = _windows();
        var services = _services();
        return new(_rater, _signatures, () => windows, () => services);
    }

    /// <summary>One process on its own.</summary>
    public RatedItem Rate(ProcessSample p) => Rate(ItemKind.Process, p, []);

    /// <summary>An app: its root with the members that share the root's exe name.</summary>
    public RatedItem Rate(AppGroup g) =>
        RateGroup(g.Root, g.Members.Where(m => m.Id != g.Root.Id && SameExe(m, g.Root)));

    /// <summary>An app as its root and the descendants that share its exe name.</summary>
    public RatedItem RateGroup(ProcessSample root, IEnumerable<ProcessSample> sameExeDescendants) =>
        Rate(ItemKind.AppGroup, root, sameExeDescendants);

    /// <summary>A service, by its name and the program its image path runs.</summary>
    public RatedItem Rate(ServiceInfo s)
    {
        var exe = StartupCommand.Parse(s.ImagePath).exe is { } full ? PathNormalizer.Expand(full) : "";
        return _rater.Rate(new RatingInput(ItemKind.Service, s.Name, exe, false, false, false, Signed(exe)));
    }

    /// <summary>A startup entry, by the file it runs: the launcher's payload when it has one.</summary>
    public RatedItem Rate(StartupEntry e)
    {
        var path = PathNormalizer.Expand(e.LauncherPayload ?? e.ExePath ?? "");
        var self = e.ExePath is { } exe && Environment.ProcessPath is { } me && PathNormalizer.Same(exe, me);
        return _rater.Rate(new RatingInput(ItemKind.Startup, path.Length > 0 ? PathNormalizer.FileName(path) : e.Name,
            path, false, false, self, Signed(path), e.Scope));
    }

    private RatedItem Rate(ItemKind kind, ProcessSample root, IEnumerable<ProcessSample> more)
    {
        var all = more.Prepend(root).ToList();
        var pids = all.Select(p => p.Id.Pid).ToHashSet();
        var windows = _windows();
        var hosted = _services().Where(s => s.IsRunning && s.Pid is { } pid && pids.Contains(pid)).Select(s => s.Name).ToList();
        return _rater.Rate(new RatingInput(kind, root.ExeName, root.Path,
            HasVisibleWindow: all.Any(p => windows.GetValueOrDefault(p.Id.Pid) > 0),
            IsCritical: all.Any(p => p.IsCritical),
            IsSelf: pids.Contains(Environment.ProcessId),
            IsMicrosoftSigned: Signed(root.Path),
            HostedServices: hosted));
    }

    private bool Signed(string? path) => !string.IsNullOrEmpty(path) && _signatures.IsMicrosoftSigned(path);

    private static bool SameExe(ProcessSample a, ProcessSample b) =>
        string.Equals(a.ExeName, b.ExeName, StringComparison.OrdinalIgnoreCase);
}
