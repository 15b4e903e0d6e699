/*
 * Folds a process list into app groups: each group is a root and the descendants that belong to
 * it, with summed totals, keyed "<exe lower-case>#<root pid>". A process starts its own group when
 * its parent is gone (or is a reused pid), runs in another session, is a shell or system launcher,
 * or is a console host (for the programs it runs), and always when it is a browser's root process.
 * Every process lands in exactly one group. Pure.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>Groups processes into the apps they belong to.</summary>
public static class ProcessGrouper
{
    /// <summary>Processes that start things for the user or the system rather than own them.</summary>
    private static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe",
        "userinit.exe", "explorer.exe", "svchost.exe", "sihost.exe", "taskhostw.exe", "runtimebroker.exe",
        "dllhost.exe", "wmiprvse.exe",
    };

    /// <summary>
    /// The browser-root test for <see cref="Group"/>: a browser exe whose command line carries
    /// no --type= (as <see cref="BrowserCommandLine.Parse"/> reads it).
    /// </summary>
    public static Func<ProcessSample, bool> BrowserRoots(Func<ProcessIdentity, string?> commandLine) =>
        p => BrowserCommandLine.IsBrowser(p.ExeName)
             && BrowserCommandLine.Parse(p.ExeName, commandLine(p.Id), []).IsRoot;

    /// <summary>The groups, in the order they first appear in the list; each root comes first among its members.</summary>
    public static IReadOnlyList<AppGroup> Group(IReadOnlyList<ProcessSample> processes, Func<ProcessSample, bool> browserRoot)
    {
        var byPid = ConsoleHosts.ByPid(processes);
        var rootOf = new Dictionary<ProcessIdentity, ProcessSample>();

        ProcessSample RootOf(ProcessSample p)
        {
            // Walks up to the nearest process that starts a group, then records the answer for
            // every process on the way.
            var path = new List<ProcessSample>();
            var at = p;
            ProcessSample root;
            while (true)
            {
                if (rootOf.TryGetValue(at.Id, out var known)) { root = known; break; }
                path.Add(at);
                var parent = ConsoleHosts.ParentOf(at, byPid);
                if (parent is null || StartsGroup(at, parent, browserRoot) || path.Count > byPid.Count)
                {
                    root = at;
                    break;
                }
                at = parent;
            }
            foreach (var q in path) rootOf[q.Id] = root;
            return root;
        }

        var members = new Dictionary<ProcessIdentity, List<ProcessSample>>();
        var roots = new List<ProcessSample>();
        foreach (var p in processes)
        {
            var root = RootOf(p);
            if (!members.TryGetValue(root.Id, out var list))
            {
                members[root.Id] = list = [root];
                roots.Add(root);
            }
            if (p.Id != root.Id) list.Add(p);
        }

        return roots.Select(r =>
        {
            var m = members[r.Id];
            return new AppGroup(
                r.ExeName.ToLowerInvariant() + "#" + r.Id.Pid, r, m,
                m.Sum(x => x.PrivateBytes), m.Sum(x => x.CpuPercent), m.Sum(x => x.DiskBytesPerSec),
                m.Sum(x => x.GpuPercent), m.Sum(x => x.VisibleWindowCount));
        }).ToList();
    }

    private static bool StartsGroup(ProcessSample p, ProcessSample parent, Func<ProcessSample, bool> browserRoot) =>
        parent.SessionId != p.SessionId
        || parent.IsCritical
        || Launchers.Contains(parent.ExeName)
        || (ConsoleHosts.IsHost(parent.ExeName) && !ConsoleHosts.IsHost(p.ExeName))
        || browserRoot(p);
}
