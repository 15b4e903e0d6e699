/*
 * Simulates a whole PC in memory, with one object answering the app's process, service, startup
 * and restore-point calls from state that DemoData seeds at construction. Closing a process adds
 * its PID to a closed set and its private bytes to a freed total, and later snapshots hand both
 * back to DemoData. Service and startup changes replace records in place. One lock guards all
 * mutable state, and snapshot work runs on copies taken under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Demo
{
    /// <summary>The fake PC behind demo mode - one object backing the service, startup, restore-point and process-control interfaces the app already injects.
    ///
    /// <para>Stateful within one session: "freed" numbers only count processes that actually closed, and stopped services or toggled startup items keep their new state for the rest of the session.</para>
    ///
    /// <para>Snapshots are deterministic given the same origin and clock reading - tests drive it directly with constructed DateTimes rather than waiting on a real tick.</para></summary>
    public sealed class DemoPc : IServiceRepository, IStartupRepository, IRestorePointService, IProcessControl
    {
        /// <summary>
        /// Fixed at construction; every process list and snapshot is computed from it, so the same
        /// origin and clock reading give the same result.
        /// </summary>
        private readonly DateTime _origin;
        private readonly object _gate = new();
        private readonly HashSet<int> _closed = new();
        /// <summary>
        /// Case-insensitive lookup by name; _serviceOrder keeps the seeded order, because
        /// dictionary enumeration order is not guaranteed.
        /// </summary>
        private readonly Dictionary<string, ServiceInfo> _services = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _serviceOrder = new();
        private readonly List<StartupEntry> _startup;
        private long _freedBytes;

        public DemoPc(DateTime origin)
        {
            _origin = origin;
            foreach (var s in DemoData.Services()) { _services[s.Name] = s; _serviceOrder.Add(s.Name); }
            _startup = DemoData.StartupEntries(origin).ToList();
        }

        public DateTime Origin => _origin;

        public MetricsSnapshot Snapshot(DateTime nowUtc)
        {
            HashSet<int> closed;
            long freed;
            lock (_gate)
            {
                // Copying under the lock lets DemoData build the snapshot outside it without the
                // set changing underneath.
                closed = new HashSet<int>(_closed);
                freed = _freedBytes;
            }
            return DemoData.Snapshot(_origin, nowUtc, closed, freed);
        }

        // ---------------------------------------------------------------- snapshot sources (feeds the UI loop)

        public IReadOnlyList<ProcessSample> Sample() => Snapshot(DateTime.UtcNow).Processes;

        public long UsedBytes() => Snapshot(DateTime.UtcNow).System.UsedBytes;

        public IReadOnlyDictionary<int, int> WindowCounts() =>
            Sample().Where(p => p.VisibleWindowCount > 0).ToDictionary(p => p.Id.Pid, p => p.VisibleWindowCount);

        public ActivityReading Activity(IReadOnlyList<ProcessSample> processes)
        {
            // Only the closed-PID set feeds this reading; the processes argument is not consulted.
            lock (_gate) return DemoData.Activity(new HashSet<int>(_closed));
        }

        // ---------------------------------------------------------------- IProcessControl

        public ActionOutcome PostClose(ProcessIdentity id, TimeSpan wait) => Close(id, needsWindow: true);

        public ActionOutcome Terminate(ProcessIdentity id) => Close(id, needsWindow: false);

        public bool IsAlive(ProcessIdentity id) => Sample().Any(p => p.Id == id);

        private ActionOutcome Close(ProcessIdentity id, bool needsWindow)
        {
            var now = DateTime.UtcNow;
            // Built before the lock is taken; the lock covers only reading and updating the closed
            // set and the freed total.
            IReadOnlyList<ProcessSample> all = DemoData.Processes(_origin, now, null);
            ProcessSample? target;
            HashSet<int> tree;

            lock (_gate)
            {
                target = all.FirstOrDefault(p => p.Id == id && !_closed.Contains(p.Id.Pid));
                if (target is null) return ActionOutcome.AlreadyGone;
                // A polite close needs a window to post to; Terminate skips this check.
                if (needsWindow && target.VisibleWindowCount == 0) return ActionOutcome.Failed;

                // Closing an app takes its whole process tree with it - the target plus every process that
                // started at or after it whose ancestry already reaches the target.
                tree = new HashSet<int> { target.Id.Pid };
                bool grew;
                do
                {
                    grew = false;
                    foreach (var p in all.Where(p => !tree.Contains(p.Id.Pid) && tree.Contains(p.ParentPid)))
                    {
                        // A process whose parent is in the tree but which started before the
                        // target is left out. For example, with target PID 10 started at T, PID 11
                        // (parent 10, started T+1) joins, PID 12 (parent 11) joins on the next
                        // pass, and PID 13 (parent 10, started T-1) stays out. The loop repeats
                        // until a pass adds nothing.
                        if (p.Id.StartTimeUtc < target.Id.StartTimeUtc) continue;
                        grew |= tree.Add(p.Id.Pid);
                    }
                } while (grew);

                foreach (var p in all)
                    if (tree.Contains(p.Id.Pid) && _closed.Add(p.Id.Pid)) _freedBytes += p.PrivateBytes;
            }
            return ActionOutcome.Done;
        }

        // ---------------------------------------------------------------- IServiceRepository

        public IReadOnlyList<ServiceInfo> List()
        {
            lock (_gate) return _serviceOrder.Select(n => _services[n]).ToList();
        }

        public void Stop(string name, TimeSpan timeout)
        {
            lock (_gate)
            {
                var e = Find(name);
                // Written back under the stored name, so the key stays the one listed in
                // _serviceOrder whatever casing the caller used.
                _services[e.Name] = e with { IsRunning = false, Pid = null };
            }
        }

        public ServiceStartType GetStartType(string name)
        {
            lock (_gate) return Find(name).StartType;
        }

        public void SetStartType(string name, ServiceStartType t)
        {
            // Rejects numeric values cast to ServiceStartType that are not defined members, before
            // any state changes.
            if (!Enum.IsDefined(t)) throw new ArgumentOutOfRangeException(nameof(t));
            lock (_gate)
            {
                var e = Find(name);
                _services[e.Name] = e with { StartType = t };
            }
        }

        public IReadOnlyList<ServiceInfo> RunningDependents(string name)
        {
            lock (_gate)
            {
                // Demo services have no dependents, so once the name is found the list is always
                // empty.
                Find(name); // an unknown name still throws
                return Array.Empty<ServiceInfo>();
            }
        }

        private ServiceInfo Find(string name)
        {
            // A null name is looked up as an empty string, so it ends in the same not-found
            // exception instead of the dictionary's ArgumentNullException.
            if (!_services.TryGetValue(name ?? "", out var e))
                throw new InvalidOperationException("The service '" + name + "' does not exist.");
            return e;
        }

        // ---------------------------------------------------------------- IStartupRepository

        IReadOnlyList<StartupEntry> IStartupRepository.List()
        {
            lock (_gate) return _startup.ToList();
        }

        public void SetEnabled(StartupEntry e, bool enabled)
        {
            ArgumentNullException.ThrowIfNull(e);
            lock (_gate)
            {
                int i = _startup.FindIndex(x => x.Id == e.Id);
                if (i < 0) throw new InvalidOperationException("The startup item '" + e.Name + "' no longer exists.");
                var cur = _startup[i];
                // Setting the current state again returns early, so an item that is already
                // disabled keeps its original DisabledAtUtc.
                if (cur.Enabled == enabled) return;
                _startup[i] = cur with { Enabled = enabled, DisabledAtUtc = enabled ? null : DateTime.UtcNow };
            }
        }

        /// <summary>
        /// Public route to the explicitly implemented startup List, since the public List on this
        /// class returns services.
        /// </summary>
        public IReadOnlyList<StartupEntry> StartupList() => ((IStartupRepository)this).List();

        // ---------------------------------------------------------------- IRestorePointService

        public Task<RestorePointResult> CreateAsync(string description) =>
            Task.FromResult(RestorePointResult.Created);
    }
}
