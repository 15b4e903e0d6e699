/*
 * Carries out user actions against processes, services and startup entries. Each runs on the
 * thread pool, and any exception raised inside the work becomes an ActionResult through Map.
 * Process actions read a fresh sample list and rate what they find before touching anything. Tree
 * stops walk the descendants deepest first and then the root. Keep-off and turn-on actions pass
 * through Serialized, which holds an in-process semaphore and then the undo store's cross-process
 * lock, so the load, change and save steps in WithUndoRecord, TurnOn and DropRecord never
 * interleave. The protection level is read once per public call, before the work is queued.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Core.SystemInfo;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Actions;

/// <summary>
/// The user actions that act on the machine: closing and stopping processes,
/// stopping services, and keeping services and startup entries off. Keeping
/// something off survives a reboot. So before it changes anything, it records
/// how to get the item back. If it can't write that record, it changes nothing.
/// Turning off a service that calls for one also makes a restore point first.
/// </summary>
public sealed class ActionService
{
    public static readonly TimeSpan DefaultStoreLockTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Detail set on a successful keep-off when a recent restore point was reused instead of a new one being made.</summary>
    public const string RestorePointReusedKey = "Detail_RestorePointReused";

    /// <summary>Detail set when the undo store's lock couldn't be had in time.</summary>
    public const string StoreBusyKey = "Detail_StoreBusy";

    /// <summary>
    /// All service listing, start-type reads and writes, dependent lookups and stops go through
    /// this. FindService re-reads its list on every lookup rather than caching it.
    /// </summary>
    private readonly IServiceRepository svc;
    private readonly IStartupRepository startup;
    /// <summary>
    /// Undo records. Every Load, Upsert, Remove and TrySave in this class happens inside
    /// Serialized, so the store's cross-process lock is held for them.
    /// </summary>
    private readonly TurnedOffStore store;
    private readonly IRestorePointService rp;
    /// <summary>
    /// Built in the constructor from the injected rater. Each operation takes one Snapshot so that
    /// an item and its dependents or tree are rated by the same instance.
    /// </summary>
    private readonly ItemRater _rater;
    private readonly Catalog catalog;
    /// <summary>
    /// Invoked at the start of each public call on the caller's thread, not inside the queued work.
    /// </summary>
    private readonly Func<ProtectionLevel> level;
    private readonly IProcessControl proc;
    /// <summary>
    /// Called afresh for every gate and tree walk, and once more after a hidden-copy stop to
    /// measure what the stopped processes still hold.
    /// </summary>
    private readonly Func<IReadOnlyList<ProcessSample>> samples;
    private readonly Func<bool> _isAdmin;
    private readonly TimeSpan _closeTimeout;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeSpan _lockTimeout;
    /// <summary>
    /// Lets one serialised operation run at a time within this instance. Calls from this instance
    /// queue here first, so only one of them at a time waits on the store's cross-process lock.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);

    /// <param name="isAdmin">Injected so tests don't depend on the runner's elevation.</param>
    /// <param name="closeTimeout">How long to wait for a window to close before reporting it still running.</param>
    /// <param name="storeLockTimeout">How long an operation that rewrites the undo store waits for another instance's before telling the user it's busy.</param>
    public ActionService(IServiceRepository svc, IStartupRepository startup, TurnedOffStore store, IRestorePointService rp, ItemRater rater, Catalog catalog, Func<ProtectionLevel> level, IProcessControl proc, Func<IReadOnlyList<ProcessSample>> samples,
        Func<bool>? isAdmin = null, TimeSpan? closeTimeout = null, TimeSpan? serviceStopTimeout = null, TimeSpan? storeLockTimeout = null)
    {
        this.svc = svc; this.startup = startup; this.store = store; this.rp = rp; this.catalog = catalog; this.level = level;
        // Without an injected check, the lambda reads Elevation.IsAdmin each time it is invoked,
        // not once at construction.
        this.proc = proc; this.samples = samples; _isAdmin = isAdmin ?? (() => Elevation.IsAdmin);
        _closeTimeout = closeTimeout ?? TimeSpan.FromSeconds(5);
        _stopTimeout = serviceStopTimeout ?? TimeSpan.FromSeconds(30);
        _lockTimeout = storeLockTimeout ?? DefaultStoreLockTimeout;
        // svc.List is passed as a method group, not its result, so no service list is read here.
        _rater = rater.WithServices(svc.List);
    }

    /// <summary>
    /// Close a window the way Task Manager does, with a polite request. A program
    /// with unsaved work shows a dialog. This only starts the request and reports
    /// how it went. It never presses a button in the program's own dialogs.
    /// </summary>
    public Task<ActionResult> CloseAsync(ProcessIdentity id)
    {
        // PostClose is reached only when the gate returns null. A Failed outcome is given a
        // message, and every other outcome passes through unchanged.
        var lvl = level();
        return Run(() => GateProcess(id, lvl) ?? (proc.PostClose(id, _closeTimeout) switch
        {
            ActionOutcome.Failed => new ActionResult(ActionOutcome.Failed, "It has no window to close."),
            var outcome => new ActionResult(outcome),
        }));
    }

    /// <summary>The native equivalent of "End task": immediate, discards unsaved work, for a process that won't answer.</summary>
    /// <returns>The actual outcome: the process may have exited on its own between the check and the kill.</returns>
    public Task<ActionResult> ForceStopAsync(ProcessIdentity id)
    {
        var lvl = level();
        // Any non-null gate result is returned without terminating anything.
        return Run(() => GateProcess(id, lvl) ?? new ActionResult(proc.Terminate(id)));
    }

    /// <summary>
    /// Stop a whole app at once: its windows, its helpers, and the plugins and
    /// renderers running under it. Children go first, so no parent restarts one
    /// while the stop is still in progress.
    /// </summary>
    public Task<ActionResult> StopTreeAsync(AppGroup g)
    {
        // A null group throws here, synchronously, before any task is started.
        ArgumentNullException.ThrowIfNull(g);
        var lvl = level();
        return Run(() =>
        {
            var all = samples();
            // The root is matched against a fresh sample list by identity. A root missing from
            // that list or no longer alive is reported as gone, and nothing is stopped.
            var root = all.FirstOrDefault(s => s.Id == g.Root.Id);
            if (root is null || !proc.IsAlive(root.Id)) return new ActionResult(ActionOutcome.AlreadyGone);
            // With closableCopy false, every process keeps the rating the rater gives it.
            return StopTree(root, all, lvl, closableCopy: false);
        });
    }

    /// <summary>
    /// The same tree walk behind <see cref="StopTreeAsync"/>, for a copy that the
    /// advisor found hidden in the background and the user has confirmed should go.
    /// The recheck runs first against the live machine and refuses if anything has
    /// changed. Only after that are the copy's own processes rated as closable.
    /// The result reports how much private memory the processes walked gave back.
    /// </summary>
    public Task<HiddenCopyStopResult> StopHiddenCopyAsync(AppGroup g, Func<ProcessSample, IReadOnlyList<ProcessSample>, HiddenCopyRefusal> recheck)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(recheck);
        var lvl = level();
        // This does not go through Run because its result type differs. The outer catch plays the
        // same role and maps any exception to an ActionResult with no refusal and zero memory.
        return Task.Run(() =>
        {
            try
            {
                var all = samples();
                var root = all.FirstOrDefault(s => s.Id == g.Root.Id);
                if (root is null || !proc.IsAlive(root.Id))
                    return new HiddenCopyStopResult(new ActionResult(ActionOutcome.AlreadyGone), HiddenCopyRefusal.None, 0);

                HiddenCopyRefusal refusal;
                // A recheck that throws counts as Changed, so a failure to verify refuses the stop
                // instead of letting it go ahead.
                try { refusal = recheck(root, all); }
                catch (Exception) { refusal = HiddenCopyRefusal.Changed; }
                if (refusal != HiddenCopyRefusal.None)
                    return new HiddenCopyStopResult(new ActionResult(ActionOutcome.Failed), refusal, 0);

                // This is the same descendant list StopTree computes from the same samples, with
                // the root appended, so memoryBefore covers every process the stop can touch.
                // Example: a 400 MB root with two 100 MB helpers gives 600 MB.
                var subtree = DescendantsDeepestFirst(root, all).Append(root).ToList();
                var memoryBefore = subtree.Sum(p => p.PrivateBytes);
                var outcome = StopTree(root, all, lvl, closableCopy: true);
                // What the same processes still hold afterwards. If that can't be
                // read, nothing counts as released.
                long memoryAfter;
                try
                {
                    var ids = subtree.Select(p => p.Id).ToHashSet();
                    // Processes that exited no longer appear in the new samples and add nothing,
                    // while survivors add what they hold now. Example: 600 MB before and one 100
                    // MB helper still running leaves 100 MB, so 500 MB is reported.
                    memoryAfter = samples().Where(p => ids.Contains(p.Id)).Sum(p => p.PrivateBytes);
                }
                catch (Exception) { memoryAfter = memoryBefore; }
                // Math.Max clamps to zero when the survivors grew during the stop, so a growth is
                // never reported as a negative release.
                return new HiddenCopyStopResult(outcome, HiddenCopyRefusal.None, Math.Max(0L, memoryBefore - memoryAfter));
            }
            catch (Exception x) { return new HiddenCopyStopResult(Map(x), HiddenCopyRefusal.None, 0); }
        });
    }

    /// <summary>
    /// Judges the app as a whole first, then ends each descendant according to its own rating, and
    /// then ends the root. The root is not checked again on its own rating, because the group check
    /// already covers it.
    /// </summary>
    private ActionResult StopTree(ProcessSample root, IReadOnlyList<ProcessSample> all, ProtectionLevel lvl, bool closableCopy)
    {
        var subtree = DescendantsDeepestFirst(root, all);
        // Taken once so that the group and every process in the loop are rated by the same
        // snapshot.
        var r = _rater.Snapshot();

        // The app is rated as its root together with the descendants that share
        // its exe name. For a confirmed hidden copy, those processes get the
        // rating a closable copy draws.
        bool InScope(ProcessSample p) => p.ExeName.Equals(root.ExeName, StringComparison.OrdinalIgnoreCase);
        Rating RatingOf(ProcessSample p) =>
            closableCopy && InScope(p) ? HiddenCopies.AsClosable(r.Rate(p)).Rating : r.Rate(p).Rating;

        // Descendants with a different exe name neither raise nor lower the group rating. They are
        // gated one at a time in the loop below.
        var group = r.RateGroup(root, subtree.Where(InScope));
        if (closableCopy) group = HiddenCopies.AsClosable(group);
        // A refused group stops nothing at all, helpers included.
        if (!ProtectionPolicy.CanStopNow(group.Rating, lvl))
            return new ActionResult(ActionOutcome.NotAllowedAtLevel, root.ExeName);

        var skipped = new List<string>();
        var couldNotStop = new List<string>();
        // Deepest-first order means each helper ends before the process that spawned it.
        foreach (var s in subtree)
        {
            // Each process is judged on its own rating. One the level doesn't
            // allow is left running and named in the summary.
            if (!ProtectionPolicy.CanStopNow(RatingOf(s), lvl)) { skipped.Add($"{s.ExeName} ({s.Id.Pid})"); continue; }
            ActionOutcome result;
            // The call is wrapped so that a throw for one helper is mapped and recorded, and the
            // walk goes on to the next.
            try { result = proc.Terminate(s.Id); }
            catch (Exception x) { result = Map(x).Outcome; }
            // A helper that can't be stopped leaves the app only half closed, and
            // the summary has to say so. NeedsAdmin and StillRunning both mean
            // it is still there.
            if (result is not (ActionOutcome.Done or ActionOutcome.AlreadyGone))
                couldNotStop.Add($"{s.ExeName} ({s.Id.Pid})");
        }
        // A root that exited on its own by now counts as stopped.
        var rootOutcome = proc.Terminate(root.Id);
        // Only AlreadyGone is folded into Done, so a NeedsAdmin or StillRunning root becomes the
        // overall outcome. A throw from the root's Terminate is not caught here and reaches the
        // caller's mapping.
        if (rootOutcome == ActionOutcome.AlreadyGone) rootOutcome = ActionOutcome.Done;

        var notes = new List<string>();
        if (skipped.Count > 0) notes.Add("Skipped (not allowed at this level): " + string.Join(", ", skipped));
        if (couldNotStop.Count > 0) notes.Add("Couldn't stop: " + string.Join(", ", couldNotStop));
        // Example: one helper skipped and one that couldn't be stopped give "Skipped (not allowed
        // at this level): a.exe (12). Couldn't stop: b.exe (34)". With no notes, Detail is null.
        return new ActionResult(rootOutcome, notes.Count > 0 ? string.Join(". ", notes) : null);
    }

    /// <summary>
    /// Every live descendant of <paramref name="root"/>, deepest first. That way
    /// each process is signalled before the parent that would just restart it.
    /// </summary>
    internal static List<ProcessSample> DescendantsDeepestFirst(ProcessSample root, IReadOnlyList<ProcessSample> all)
    {
        // Children are grouped by parent PID. A sample that names itself as its own parent is left
        // out, so no process counts as its own child.
        var byParent = all.Where(s => s.Id.Pid != s.ParentPid).ToLookup(s => s.ParentPid);
        var order = new List<ProcessSample>();
        // The set starts with the root, so a cycle of parent PIDs can't bring the root back into
        // its own list, and each process is added at most once.
        var seen = new HashSet<ProcessIdentity> { root.Id };

        void Visit(ProcessSample parent)
        {
            // A child that started before its parent belongs to an earlier owner
            // of the parent's recycled PID. Stopping it would kill an unrelated
            // process, so only a child that started no earlier than its parent is
            // included.
            foreach (var child in byParent[parent.Id.Pid])
                if (child.Id.StartTimeUtc >= parent.Id.StartTimeUtc && seen.Add(child.Id))
                {
                    // Recursing before adding puts a child's whole subtree ahead of the child
                    // itself. Example: root A has child B, and B has child C, which gives [C, B].
                    Visit(child);
                    order.Add(child);
                }
        }

        Visit(root);
        return order;
    }

    /// <summary>
    /// Identity is the PID <i>and</i> the start time, so a recycled PID never
    /// passes. Level and rating are checked before anything is touched. A rating
    /// that rose since the list was built refuses the stop.
    /// </summary>
    private ActionResult? GateProcess(ProcessIdentity id, ProtectionLevel lvl)
    {
        var snap = samples();
        var current = snap.FirstOrDefault(s => s.Id == id);
        // Both conditions count as gone: absent from the fresh samples, or present but reported
        // not alive by IsAlive.
        if (current is null || !proc.IsAlive(id)) return new(ActionOutcome.AlreadyGone);
        // The rating comes from the live sample, not from the list the caller was showing.
        if (!ProtectionPolicy.CanStopNow(_rater.Rate(current).Rating, lvl))
            return new(ActionOutcome.NotAllowedAtLevel, current.ExeName);
        return null;
    }

    /// <summary>
    /// Stop a service. Running dependents are stopped first, and only after the
    /// caller has confirmed them. This requires admin.
    /// </summary>
    /// <param name="confirmDependents">
    /// Called when there are dependents, with the list of what is about to be
    /// stopped. Return false to leave the service alone. If this is null, a
    /// service with dependents is refused. A service with nothing depending on it
    /// is stopped without a question.
    /// </param>
    public Task<ActionResult> StopServiceAsync(ServiceInfo s, Func<IReadOnlyList<ServiceInfo>, Task<bool>>? confirmDependents = null)
    {
        ArgumentNullException.ThrowIfNull(s);
        var lvl = level();
        return Run(async () =>
        {
            // A service that is no longer running counts as already gone for a plain stop.
            var fresh = FindService(s.Name);
            if (fresh is null || !fresh.IsRunning) return new ActionResult(ActionOutcome.AlreadyGone);
            var r = _rater.Snapshot();
            if (!ProtectionPolicy.CanStopNow(r.Rate(fresh).Rating, lvl))
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, fresh.DisplayName);

            // The dependents are read and rated here, live. A dependent the level
            // doesn't allow stopping refuses the whole stop.
            var deps = svc.RunningDependents(fresh.Name);
            // All rating checks come before the admin check, so a user without admin still learns
            // which item the level refuses.
            if (DeniedDependent(r, deps, lvl) is { } denied)
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, denied.DisplayName);
            if (!_isAdmin()) return new(ActionOutcome.NeedsAdmin);
            // A service with no running dependents is stopped without asking anything.
            if (deps.Count > 0)
            {
                if (confirmDependents is null) return new(ActionOutcome.Failed, "Has dependents");
                // The confirmation is awaited inside Run, so a throw from it is mapped like any
                // other failure.
                if (!await confirmDependents(deps)) return new(ActionOutcome.Failed, "Cancelled");
            }
            // Dependents are stopped in the order RunningDependents returned them, then the
            // service. A throw from any stop ends the sequence, and Map turns it into the result.
            StopInOrder(deps, fresh.Name);
            return new(ActionOutcome.Done);
        });
    }

    /// <summary>
    /// Stop the service <i>and</i> make sure nothing starts it again. This writes
    /// an undo record, makes a restore point where the rating calls for one, and
    /// sets the same Disabled start type that services.msc writes. Running
    /// dependents are stopped first, in the same order <see cref="StopServiceAsync"/>
    /// uses. The service, its rating and its dependents are read live, not taken
    /// from what the Services tab last polled.
    /// </summary>
    /// <param name="continueWithoutPoint">
    /// Called when a restore point was needed but couldn't be made. Return false
    /// to stop without touching anything.
    /// </param>
    public Task<ActionResult> KeepOffServiceAsync(ServiceInfo s,
        Func<RestorePointResult, Task<bool>> continueWithoutPoint,
        Func<IReadOnlyList<ServiceInfo>, Task<bool>> confirmDependents)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(continueWithoutPoint);
        ArgumentNullException.ThrowIfNull(confirmDependents);
        // Captured before the serialised section, as KeepOffStartupAsync and
        // TurnOnAsync both capture theirs.
        var lvl = level();
        return Run(() => Serialized(async () =>
        {
            var fresh = FindService(s.Name);
            // Unlike StopServiceAsync, a stopped service is accepted here, because keeping it off
            // also changes its start type.
            if (fresh is null) return new ActionResult(ActionOutcome.AlreadyGone);
            var r = _rater.Snapshot();
            var rating = r.Rate(fresh).Rating;
            // CanKeepOff is a separate rule from CanStopNow. An item that may be stopped now may
            // still be refused here.
            if (!ProtectionPolicy.CanKeepOff(rating, lvl))
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, fresh.DisplayName);
            var deps = svc.RunningDependents(fresh.Name);
            if (DeniedDependent(r, deps, lvl) is { } denied)
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, denied.DisplayName);
            if (!_isAdmin()) return new(ActionOutcome.NeedsAdmin);
            var original = svc.GetStartType(fresh.Name);
            // Returns before any question, restore point or undo record.
            if (original == ServiceStartType.Disabled) return new(ActionOutcome.Done, "Already turned off");
            // The confirmation is asked only when running dependents exist.
            if (deps.Count > 0 && !await confirmDependents(deps)) return new(ActionOutcome.Failed, "Cancelled");
            var rpReused = false;
            // Whether a point is needed depends only on the rating and the item kind, not on the
            // level.
            if (ProtectionPolicy.NeedsRestorePoint(rating, ItemKind.Service))
            {
                var created = await rp.CreateAsync($"FreeMyMemory: before turning off {fresh.DisplayName}");
                rpReused = created == RestorePointResult.ReusedRecent;
                // Created and ReusedRecent go ahead without asking. Any other result is put to
                // continueWithoutPoint, and false returns before any record is written or anything
                // is changed.
                if (created is not (RestorePointResult.Created or RestorePointResult.ReusedRecent)
                    && !await continueWithoutPoint(created))
                    return new(ActionOutcome.Failed, "Cancelled");
            }
            // OriginalStartType is the start type read live above, which TurnOn later restores.
            var rec = new TurnedOffRecord(TurnedOffStore.ServiceItemId(fresh.Name), ItemKind.Service, fresh.DisplayName,
                DateTime.UtcNow, OriginalStartType: original, OriginalEnabled: null, UserSid: null);
            // The dependents go first, then the service itself if it was running,
            // and last of all the start type.
            var result = WithUndoRecord(rec, () =>
            {
                // fresh.IsRunning is the state read before the confirmation and the restore point,
                // not read again at this point.
                StopInOrder(deps, fresh.IsRunning ? fresh.Name : null);
                svc.SetStartType(fresh.Name, ServiceStartType.Disabled);
            });
            // The reuse note is added only to a clean Done with no other detail, so it never hides
            // a failure message.
            return rpReused && result.Outcome == ActionOutcome.Done && result.Detail is null
                ? result with { Detail = RestorePointReusedKey }
                : result;
        }));
    }

    /// <summary>
    /// Names are compared case-insensitively, as Windows service names are.
    /// </summary>
    private ServiceInfo? FindService(string name) =>
        svc.List().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Essential and Locked dependents refuse the operation whatever CanStopNow says for the level.
    /// The first refused dependent is returned so the result can name it.
    /// </summary>
    private static ServiceInfo? DeniedDependent(ItemRater r, IReadOnlyList<ServiceInfo> deps, ProtectionLevel lvl) =>
        deps.FirstOrDefault(d =>
        {
            var dr = r.Rate(d).Rating;
            return dr is Rating.Essential or Rating.Locked || !ProtectionPolicy.CanStopNow(dr, lvl);
        });

    /// <summary>
    /// A null target stops only the dependents.
    /// </summary>
    private void StopInOrder(IReadOnlyList<ServiceInfo> deps, string? target)
    {
        // Each call is given the whole _stopTimeout; the timeout is not shared across the list.
        foreach (var d in deps) svc.Stop(d.Name, _stopTimeout);
        if (target is not null) svc.Stop(target, _stopTimeout);
    }

    /// <summary>
    /// Stop a startup entry from starting, and keep an undo record for it. This
    /// runs inside the serialised section, so another operation on the undo store
    /// can't interleave with it.
    /// </summary>
    public Task<ActionResult> KeepOffStartupAsync(StartupEntry e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var lvl = level();
        return Run(() => SerializedSync(() =>
        {
            // Another instance may have turned this off since the list was built.
            // So the live entry is looked up, and the undo record is keyed off it,
            // not off the snapshot.
            var fresh = startup.List().FirstOrDefault(x => x.Id == e.Id);
            if (fresh is null) return new ActionResult(ActionOutcome.AlreadyGone);
            // The rating is taken from the live entry found above.
            if (!ProtectionPolicy.CanKeepOff(_rater.Rate(fresh).Rating, lvl))
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, fresh.Name);
            // All-users entries are machine-wide, and changing one needs admin.
            // NeedsAdmin (not a rating gate) fits, because what's missing is the
            // app's right to act, not a change in the entry's risk.
            if (fresh.Scope == StartupScope.AllUsers && !_isAdmin())
                return new ActionResult(ActionOutcome.NeedsAdmin);
            // This comes after the admin gate, so a user without admin who picks an all-users
            // entry that is already off gets NeedsAdmin.
            if (!fresh.Enabled) return new ActionResult(ActionOutcome.Done, "Already turned off");
            // A per-user entry's undo record is keyed to this user, so two
            // accounts turning the same program off don't fight over one record.
            var perUser = fresh.Scope == StartupScope.PerUser;
            // The current SID is passed to StartupItemId for every entry. It is stored as UserSid
            // only for per-user entries.
            var rec = new TurnedOffRecord(TurnedOffStore.StartupItemId(fresh, store.CurrentUserSid), ItemKind.Startup, fresh.Name, DateTime.UtcNow,
                OriginalStartType: null, OriginalEnabled: fresh.Enabled,
                UserSid: perUser ? store.CurrentUserSid : null);
            // OriginalEnabled is always true here, because disabled entries returned above.
            return WithUndoRecord(rec, () => startup.SetEnabled(fresh, false));
        }));
    }

    /// <summary>
    /// Turn an item this app turned off back on, using the start type or enabled
    /// flag it recorded. The undo record is dropped only once the change succeeded.
    /// </summary>
    public Task<ActionResult> TurnOnAsync(string itemId)
    {
        // A null or empty id throws synchronously, before any task starts.
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        var lvl = level();
        return Run(() => SerializedSync(() => TurnOn(itemId, lvl)));
    }

    /// <summary>
    /// Turn every remaining turned-off item back on, in one pass through the
    /// serialisation gate.
    /// </summary>
    public async Task<IReadOnlyList<ActionResult>> RestoreAllAsync() => (await RestoreAllNamedAsync().ConfigureAwait(false)).Results;

    /// <summary>
    /// <see cref="RestoreAllAsync"/>, plus the display name of every record, both
    /// taken from the same read of the store.
    /// </summary>
    public Task<(IReadOnlyList<string> Names, IReadOnlyList<ActionResult> Results)> RestoreAllNamedAsync()
    {
        // Captured once for the whole pass.
        var lvl = level();
        // Serialized is called directly instead of SerializedSync because the result is a tuple.
        // When the store is busy, the busy callback yields no names and a single busy result.
        return Task.Run(() => Serialized(() =>
        {
            var names = new List<string>();
            var results = new List<ActionResult>();
            // The store is loaded once for the list of records. Each TurnOn then loads it again to
            // find its record and may remove that record and save.
            foreach (var rec in store.Load())
            {
                names.Add(rec.DisplayName);
                // A throw for one record is mapped into its own result so that the rest of the
                // pass still runs. Names and results stay aligned by index.
                try { results.Add(TurnOn(rec.ItemId, lvl)); }
                catch (Exception ex) { results.Add(Map(ex)); }
            }
            return Task.FromResult(((IReadOnlyList<string>)names, (IReadOnlyList<ActionResult>)results));
        }, b => ((IReadOnlyList<string>)Array.Empty<string>(), new[] { b })));
    }

    private ActionResult TurnOn(string itemId, ProtectionLevel lvl)
    {
        // rec may be null. An id the store holds no record for is still handled, under the rules
        // below.
        var rec = store.Load().FirstOrDefault(r => r.ItemId == itemId);
        // A non-null name marks a service id. Any other id is treated as a startup id.
        var serviceName = TurnedOffStore.ServiceNameOf(itemId);
        if (serviceName is not null)
        {
            var s = FindService(serviceName);
            // A service that no longer exists has its record dropped, since there is nothing left
            // to turn on.
            if (s is null) return DropRecord(rec, new ActionResult(ActionOutcome.AlreadyGone));
            // Turning on a service this app holds no record for is left to Expert.
            if (rec is null && lvl != ProtectionLevel.Expert)
                return new ActionResult(ActionOutcome.NotAllowedAtLevel, s.DisplayName);
            if (!_isAdmin()) return new(ActionOutcome.NeedsAdmin);
            // The fallback order is the recorded type, then the catalog's default for this
            // service, then Manual. Example: no record and no catalog entry give Manual.
            var back = rec?.OriginalStartType
                ?? catalog.FindService(s.Name)?.DefaultStartType
                ?? ServiceStartType.Manual;
            // A recorded or default type of Disabled would leave the service off,
            // so Manual is used instead.
            if (back == ServiceStartType.Disabled) back = ServiceStartType.Manual;
            // Only the start type changes. The service itself is not started here.
            try { svc.SetStartType(s.Name, back); }
            catch (Exception x) { return Map(x); }
            return DropRecord(rec, new(ActionOutcome.Done));
        }
        // An id prefixed with another account's SID names that account's entry.
        // This account must not turn it on.
        var entryId = itemId;
        if (itemId.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            var bar = itemId.IndexOf('|');
            if (bar > 0)
            {
                // An id belonging to this account is cut down to the bare entry id for the lookup.
                // The record stays keyed by the full id.
                if (!string.Equals(itemId[..bar], store.CurrentUserSid, StringComparison.OrdinalIgnoreCase))
                    return new ActionResult(ActionOutcome.Failed, "This item belongs to another account.");
                entryId = itemId[(bar + 1)..];
            }
        }
        var entry = startup.List().FirstOrDefault(x => x.Id == entryId);
        // An entry that no longer exists has its record dropped, as with a missing service.
        if (entry is null) return DropRecord(rec, new ActionResult(ActionOutcome.AlreadyGone));
        // Admin is checked only for all-users entries, the same rule KeepOffStartupAsync applies.
        if (entry.Scope == StartupScope.AllUsers && !_isAdmin())
            return new ActionResult(ActionOutcome.NeedsAdmin);
        // Enabling is attempted even if the entry is already enabled, and success still drops the
        // record.
        try { startup.SetEnabled(entry, true); }
        catch (Exception x) { return Map(x); }
        return DropRecord(rec, new(ActionOutcome.Done));
    }

    /// <summary>
    /// A failed save still returns the change's own outcome, with the error in Detail, because the
    /// change has already been made.
    /// </summary>
    private ActionResult DropRecord(TurnedOffRecord? rec, ActionResult result)
    {
        if (rec is null) return result;
        store.Remove(rec.ItemId);
        return store.TrySave(out var error) ? result : result with { Detail = "Couldn't update the undo record: " + error };
    }

    /// <summary>
    /// Write the undo record first and only then carry out the change. If the
    /// record can't be written, change nothing: keeping something off with no way
    /// back is the one thing this app won't do. If saving or the change fails, the
    /// previous record is put back (or this one removed).
    /// </summary>
    private ActionResult WithUndoRecord(TurnedOffRecord record, Action destructive)
    {
        // The prior record, if one is being re-applied, so a failure puts it back
        // rather than deleting it.
        var previous = store.Load().FirstOrDefault(r => r.ItemId == record.ItemId);

        // Used on both failure paths. It restores the record that was there before, or removes the
        // one this call upserted.
        void PutBack()
        {
            if (previous is not null) store.Upsert(previous); else store.Remove(record.ItemId);
        }

        // The record is saved before destructive runs, so a failure partway through the change
        // still leaves a way back.
        store.Upsert(record);
        if (!store.TrySave(out var error))
        {
            PutBack();
            return new ActionResult(ActionOutcome.Failed, "Couldn't save the undo record, so nothing was changed: " + error);
        }
        try { destructive(); }
        catch (Exception ex)
        {
            // Put the record back the way it was, so a stored original start type
            // isn't lost. Only a record this call added is removed.
            PutBack();
            // A failure of this rollback save is ignored, and the result reports the change's own
            // error.
            store.TrySave(out _);
            return Map(ex);
        }
        // Detail is always null on this success path, which is what lets KeepOffServiceAsync
        // attach its restore-point note.
        return new ActionResult(ActionOutcome.Done);
    }

    /// <summary>
    /// Runs <paramref name="body"/> one operation at a time within this instance.
    /// It also holds the undo store's cross-process lock, so another instance
    /// can't interleave its own read-then-write. If the lock isn't had in time,
    /// the caller gets the busy result instead.
    /// </summary>
    private async Task<T> Serialized<T>(Func<Task<T>> body, Func<ActionResult, T> busy)
    {
        // The in-process gate is taken first and released in finally, so a lock acquisition that
        // times out or throws still frees it.
        await _storeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disposing held releases the cross-process lock when body finishes or throws.
            using var held = await store.AcquireLockAsync(_lockTimeout).ConfigureAwait(false);
            // busy turns the StoreBusyKey result into the caller's return type, and body never
            // runs.
            if (held is null) return busy(new ActionResult(ActionOutcome.Failed, StoreBusyKey));
            return await body().ConfigureAwait(false);
        }
        finally { _storeGate.Release(); }
    }

    /// <summary>
    /// For bodies that return a plain ActionResult, the busy result is returned as it is.
    /// </summary>
    private Task<ActionResult> Serialized(Func<Task<ActionResult>> body) => Serialized(body, b => b);
    /// <summary>
    /// body runs synchronously while both locks are held.
    /// </summary>
    private Task<ActionResult> SerializedSync(Func<ActionResult> body) => Serialized(() => Task.FromResult(body()));

    private static Task<ActionResult> Run(Func<ActionResult> body)
    {
        // Runs on the thread pool. Any exception becomes a result.
        return Task.Run(() =>
        {
            try { return body(); }
            catch (Exception ex) { return Map(ex); }
        });
    }

    /// <summary>
    /// Like <see cref="Run(Func{ActionResult})"/>, but awaits an async body on the
    /// thread pool and turns any exception into a result.
    /// </summary>
    private static Task<ActionResult> Run(Func<Task<ActionResult>> body)
    {
        // The body is awaited inside the pool task, so exceptions thrown before or after its first
        // await both reach the catch.
        return Task.Run(async () =>
        {
            try
            {
                return await body().ConfigureAwait(false);
            }
            catch (Exception ex) { return Map(ex); }
        });
    }

    /// <summary>
    /// Patterns are tried in order. Anything not matched becomes Failed, carrying the exception
    /// message.
    /// </summary>
    internal static ActionResult Map(Exception e) => e switch
    {
        UnauthorizedAccessException or System.Security.SecurityException => new(ActionOutcome.NeedsAdmin),
        // Access denied (ERROR_ACCESS_DENIED).
        Win32Exception { NativeErrorCode: 5 } => new(ActionOutcome.NeedsAdmin),
        // A COM call that was denied access (0x80070005).
        COMException { HResult: unchecked((int)0x80070005) } => new(ActionOutcome.NeedsAdmin),
        // A timeout means the item is still running.
        TimeoutException => new(ActionOutcome.StillRunning, e.Message),
        _ => new(ActionOutcome.Failed, e.Message),
    };
}
