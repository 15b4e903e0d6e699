/*
 * The demo run as AppHost composes it: every page's job on the fictional PC, through the
 * DemoComposition with the demo guard on.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Services;

namespace FreeMyMemory.Core.Tests;

/// <summary>
/// Each test gets its own demo composition and guard, and both are disposed after the test.
/// </summary>
public sealed class DemoTests : IDisposable
{
    /// <summary>
    /// The guard is disposed after the composition, the reverse of the order they are created in.
    /// </summary>
    private readonly IDisposable _guard = DemoGuard.ForTest();
    /// <summary>
    /// The composed PC's origin lies 92 s in the past. The hidden-copy test replays readings up to
    /// 90 s after that origin.
    /// </summary>
    private readonly DateTime _origin = DateTime.UtcNow - TimeSpan.FromSeconds(92);
    private readonly DemoComposition _demo;
    /// <summary>
    /// Compose reads this field through a lambda, so a test that raises it changes the level the
    /// whole composition sees from then on.
    /// </summary>
    private ProtectionLevel _level = ProtectionLevel.Novice;

    public DemoTests() => _demo = Compose(_origin);

    private DemoComposition Compose(DateTime origin) =>
        new(origin, Catalog.LoadEmbedded(), () => _level, TimeSpan.FromMilliseconds(20));

    public void Dispose()
    {
        _demo.Dispose();
        _guard.Dispose();
    }

    [Fact]
    public async Task The_sampler_raises_snapshots_of_the_demo_pc()
    {
        // With asynchronous continuations, the awaiting test code does not run inline on the
        // sampler's thread when the result is set.
        var got = new TaskCompletionSource<MetricsSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores the snapshots that keep arriving after the first.
        _demo.Metrics.SnapshotReady += s => got.TrySetResult(s);
        _demo.Metrics.Start();

        var snapshot = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Contains(snapshot.Groups, g => g.Root.Id.Pid == DemoData.EdgePid);
        Assert.Equal(DemoData.Cores, snapshot.System.CorePercents.Count);
        // Right after the first snapshot, the CPU history already holds at least 300 values.
        Assert.True(_demo.Metrics.CpuHistory.Values!.Count >= 300);
    }

    [Fact]
    public async Task Free_it_now_closes_the_freeable_apps_and_used_memory_drops()
    {
        var advice = HomeAdvisor.Advise(_demo.Pc.Snapshot(DateTime.UtcNow), _demo.ItemRater.Rate, ProtectionLevel.Novice, 0, 0);
        Assert.NotEmpty(advice.FreeableGroups);
        // With no wait between close and measure and no group in use, every freeable app is
        // closed.
        var session = new FreeItNowSession(advice.FreeableGroups, _demo.ItemRater.Rate, () => ProtectionLevel.Novice,
            _demo.Actions.CloseAsync, _demo.Actions.StopTreeAsync, _demo.ReadUsedBytesAsync, TimeSpan.Zero, null, _ => false);
        var before = await _demo.ReadUsedBytesAsync();

        await session.CloseCheckedAsync();

        Assert.Equal(FreeItNowPhase.Results, session.Phase);
        // The memory is read through the same composition before and after, so the drop reflects
        // the apps that were closed.
        Assert.True(session.FreedBytes > 0);
        Assert.True(await _demo.ReadUsedBytesAsync() < before);
        Assert.All(advice.FreeableGroups, g => Assert.False(_demo.Pc.IsAlive(g.Group.Root.Id)));
    }

    [Fact]
    public async Task A_stopped_service_stops_and_one_kept_off_shows_as_turned_off_until_restore_all()
    {
        _level = ProtectionLevel.Expert;
        // Candidates must be running, allowed to be kept off at Expert, and have no running
        // dependents. Stopping them then needs no further choice.
        var allowed = _demo.Services.List().Where(s => s.IsRunning
            && Safety.ProtectionPolicy.CanKeepOff(_demo.ItemRater.Rate(s).Rating, _level)
            && _demo.Services.RunningDependents(s.Name).Count == 0).ToList();
        // The test needs at least two such services: the first is only stopped, the second is kept
        // off.
        var (stopped, keptOff) = (allowed[0], allowed[1]);
        // This answer accepts the restore-point prompt without showing anything.
        var yes = (Func<RestorePointResult, Task<bool>>)(_ => Task.FromResult(true));

        Assert.Equal(ActionOutcome.Done, (await _demo.Actions.StopServiceAsync(stopped)).Outcome);
        Assert.Equal(ActionOutcome.Done, (await _demo.Actions.KeepOffServiceAsync(keptOff, yes, _ => Task.FromResult(true))).Outcome);

        Assert.False(_demo.Services.List().Single(s => s.Name == stopped.Name).IsRunning);
        var page = TurnedOffPage.Build(_demo.Store.Peek(), _demo.Pc.StartupList(), _demo.Services.List(), _level, _demo.Store.CurrentUserSid, Catalog.LoadEmbedded());
        // The kept-off service appears among the current user's rows as still off.
        Assert.Equal(TurnedOffState.StillOff, page.Mine.Single(r => r.LiveService?.Name == keptOff.Name).State);
        var (names, results) = await _demo.Actions.RestoreAllNamedAsync();
        Assert.Contains(keptOff.DisplayName, names);
        Assert.All(results, r => Assert.Equal(ActionOutcome.Done, r.Outcome));
        // Restoring all puts back the start type the service had before it was kept off. The store
        // ends up empty.
        Assert.Equal(keptOff.StartType, _demo.Services.GetStartType(keptOff.Name));
        Assert.Empty(_demo.Store.Peek());
    }

    [Fact]
    public async Task A_startup_entry_is_switched_off_and_on_again()
    {
        // The test takes the first enabled entry that applies only to the current user.
        var entry = _demo.Pc.StartupList().First(e => e.Enabled && e.Scope == Safety.StartupScope.PerUser);

        Assert.Equal(ActionOutcome.Done, (await _demo.Actions.KeepOffStartupAsync(entry)).Outcome);
        Assert.False(_demo.Pc.StartupList().Single(e => e.Id == entry.Id).Enabled);
        // The store identifies a startup entry by the entry together with the user's SID. The same
        // id turns the entry back on.
        var id = TurnedOffStore.StartupItemId(entry, _demo.Store.CurrentUserSid);
        Assert.Equal(ActionOutcome.Done, (await _demo.Actions.TurnOnAsync(id)).Outcome);

        Assert.True(_demo.Pc.StartupList().Single(e => e.Id == entry.Id).Enabled);
    }

    [Fact]
    public async Task The_two_orphaned_headless_copies_become_closable_and_close()
    {
        // Watching has to be on before the readings, or they are not tracked.
        _demo.InUse.Watching = true;
        IReadOnlyList<HiddenCopy> copies = [];
        // This replays nineteen readings, one every 5 s from the origin up to 90 s after it, so
        // the copies are judged over time rather than from a single snapshot.
        for (var at = _origin; at <= _origin + TimeSpan.FromSeconds(90); at += TimeSpan.FromSeconds(5))
            copies = _demo.HiddenCopies.Evaluate(_demo.Pc.Snapshot(at));
        var closable = copies.Where(c => c.Closable).ToList();
        // Only the two orphaned copies are expected to become closable. Sorting the pids makes the
        // comparison independent of the order they come in.
        Assert.Equal([DemoData.HiddenCopyAPid, DemoData.HiddenCopyBPid], closable.Select(c => c.Group.Root.Id.Pid).Order());

        foreach (var copy in closable)
        {
            // The recheck judges the root again against a fresh reading at the moment of stopping,
            // so a copy that came back into use is refused.
            var result = await _demo.Actions.StopHiddenCopyAsync(copy.Group, (root, fresh) => _demo.HiddenCopies.Recheck(root, fresh, DateTime.UtcNow));
            Assert.Equal((ActionOutcome.Done, HiddenCopyRefusal.None), (result.Result.Outcome, result.Refused));
            Assert.True(result.FreedBytes > 0);
        }
        // Neither copy remains in the demo PC's process sample.
        Assert.DoesNotContain(_demo.Pc.Sample(), p => p.Id.Pid is var pid && (pid == DemoData.HiddenCopyAPid || pid == DemoData.HiddenCopyBPid));
    }

    [Fact]
    public void The_growing_tab_reads_as_growing_at_launch()
    {
        // A composition started just now, and disposed at the end of the method, shows the PC at
        // launch instead of 92 s in.
        using var demo = Compose(DateTime.UtcNow);
        var edge = demo.Pc.Snapshot(DateTime.UtcNow).Groups.Single(g => g.Members.Any(m => m.Id.Pid == DemoData.EdgeGrowingTabPid));

        var growth = demo.Growth.Growing(edge.Key, DateTime.UtcNow);

        Assert.NotNull(growth);
        Assert.True(growth.Bytes > 0);
    }
}
