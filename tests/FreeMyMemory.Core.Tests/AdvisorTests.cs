/*
 * Tests of the advisor: a Free it now run over the demo PC's freeable apps, closed through the
 * actions as the program joins them, the run's refusals and failed readings, an alert raised
 * after the quiet start, and the usual-memory file kept beside the settings.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Settings;

namespace FreeMyMemory.Core.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own temporary folder, and
/// Dispose removes it afterwards.
/// </summary>
public sealed class AdvisorTests : IDisposable
{
    /// <summary>
    /// This folder holds the usual-memory files that the last two tests write, along with the
    /// ".unreadable" copy that one of them expects to find.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fmm-advisor-").FullName;

    /// <summary>
    /// The delete is recursive because the folder may still hold the saved file or the copy that
    /// was moved aside.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>The demo PC, except that one app keeps a save prompt open when asked to close.</summary>
    private sealed class AsksToSave(DemoPc pc, int pid) : IProcessControl
    {
        /// <summary>
        /// The chosen pid gets StillRunning without the demo PC ever being asked, so a polite close
        /// never ends that app. Every other pid closes normally.
        /// </summary>
        public ActionOutcome PostClose(ProcessIdentity id, TimeSpan wait) =>
            id.Pid == pid ? ActionOutcome.StillRunning : pc.PostClose(id, wait);
        /// <summary>
        /// Terminate is passed straight through. That is why a force stop does end the app that
        /// resisted closing, and the test expects Freed afterwards.
        /// </summary>
        public ActionOutcome Terminate(ProcessIdentity id) => pc.Terminate(id);
        public bool IsAlive(ProcessIdentity id) => pc.IsAlive(id);
    }

    [Fact]
    public async Task Free_it_now_closes_the_ticked_apps_measures_and_force_stops_what_stays_open()
    {
        // One instant serves as the demo PC's start and as the time of every snapshot, so the
        // readings do not move with the clock.
        var origin = DateTime.UtcNow;
        var pc = new DemoPc(origin);
        var catalog = Catalog.LoadEmbedded();
        // The rater combines the catalog rating with signatures and with the demo PC's window
        // counts and process list.
        var rater = new ItemRater(new Rater(catalog), new DemoSignatures(), pc.WindowCounts, pc.List);
        // The lambdas below read `level` on each call. Expert lets every freeable app be closed
        // and force stopped.
        var level = ProtectionLevel.Expert;
        // The demo PC fills most of the service's roles. Only process control goes through
        // AsksToSave, so Photos is the only app that will not close.
        var actions = new ActionService(pc, pc, TurnedOffStore.InMemory([], DemoData.UserSid), pc, rater, catalog,
            () => level, new AsksToSave(pc, DemoData.PhotosPid), pc.Sample, isAdmin: () => false);
        var advice = HomeAdvisor.Advise(pc.Snapshot(origin), rater.Rate, level, 0);
        // The session reads used memory from a fresh snapshot. It waits two seconds, uses a
        // callback that does nothing, and treats no group as in use.
        var session = new FreeItNowSession(advice.FreeableGroups, rater.Rate, () => level,
            actions.CloseAsync, actions.StopTreeAsync, () => Task.FromResult(pc.Snapshot(origin).System.UsedBytes),
            TimeSpan.FromSeconds(2), _ => Task.CompletedTask, _ => false);
        // Single throws if an app is missing from the session or appears in it twice, so a
        // mismatch fails the test early.
        FreeItem Item(int pid) => session.Items.Single(i => i.Group.Root.Id.Pid == pid);
        // Edge is left unticked: its growing tab would make the bytes freed depend on the clock.
        var edge = Item(DemoData.EdgePid);
        var photos = Item(DemoData.PhotosPid);
        var calculator = Item(DemoData.CalculatorPid);

        // Edge is unticked, so CheckedCount below counts only the apps still ticked.
        session.SetChecked(edge, false);
        await session.CloseCheckedAsync();

        Assert.Equal(FreeItNowPhase.Results, session.Phase);
        // An unticked item is never acted on. It stays Waiting and its process stays alive.
        Assert.Equal(FreeItemState.Waiting, edge.State);
        Assert.True(pc.IsAlive(edge.Group.Root.Id));
        Assert.Equal(FreeItemState.Ended, calculator.State);
        Assert.False(pc.IsAlive(calculator.Group.Root.Id));
        Assert.Equal(FreeItemState.StillOpen, photos.State);
        Assert.True(photos.CanForceStop);
        var ended = session.Items.Where(i => i.State == FreeItemState.Ended).ToList();
        // Every ticked app except Photos is expected to end.
        Assert.Equal(session.CheckedCount - 1, ended.Count);
        // The freed figure must equal the private bytes of the groups that ended. A group that
        // stayed open adds nothing.
        Assert.Equal(ended.Sum(i => i.Group.TotalPrivateBytes), session.FreedBytes);

        await session.ForceStopAsync(photos);

        Assert.Equal(FreeItemState.Freed, photos.State);
        Assert.False(photos.CanForceStop);
        // After the force stop, Photos' bytes are added on top of the earlier total.
        Assert.Equal(ended.Sum(i => i.Group.TotalPrivateBytes) + photos.Group.TotalPrivateBytes, session.FreedBytes);
    }

    [Fact]
    public async Task Free_it_now_leaves_open_what_is_in_use_or_no_longer_allowed_and_survives_a_failed_reading()
    {
        var groups = DemoData.Snapshot(DemoData.Epoch, DemoData.Epoch).Groups;
        var notepad = groups.Single(g => g.Root.Id.Pid == DemoData.NotepadPid);
        var calculator = groups.Single(g => g.Root.Id.Pid == DemoData.CalculatorPid);
        // Both items start as Safe with no catalog entry or reason. This is how the session first
        // shows them.
        var safe = new RatedItem(Rating.Safe, null, null);
        var closes = 0;
        // The re-rating delegate now reports Notepad as Locked, and the in-use delegate reports
        // Calculator as busy. Stopping a tree and reading memory both throw, so any call to them
        // shows up as a failure.
        var session = new FreeItNowSession([new(notepad, safe), new(calculator, safe)],
            g => g == notepad ? safe with { Rating = Rating.Locked } : safe, () => ProtectionLevel.Expert,
            _ => { closes++; return Task.FromResult(new ActionResult(ActionOutcome.Done)); },
            _ => throw new InvalidOperationException(), () => throw new IOException("no reading"),
            TimeSpan.Zero, null, g => g == calculator);

        await session.CloseCheckedAsync();

        // Neither item reaches the close delegate: each is held back by the check made just before
        // closing.
        Assert.Equal(0, closes);
        Assert.Equal(FreeItemState.NotAllowed, session.Items[0].State);
        Assert.Equal(FreeItemState.InUse, session.Items[1].State);
        Assert.Equal(FreeItNowPhase.Results, session.Phase);
        // The failed memory reading leaves FreedBytes null instead of zero, and the run still
        // reaches Results.
        Assert.Null(session.FreedBytes);
    }

    [Fact]
    public void A_memory_alert_names_the_biggest_app_once_sustained_and_the_quiet_start_does_not_count()
    {
        var launch = DemoData.Epoch;
        var snap = DemoData.Snapshot(launch, launch);
        // With a 70% threshold and a 5-second sustain, the demo snapshot is over the line from
        // launch onwards.
        var settings = new AppSettings() with { TrayMode = true, AlertMemoryPercent = 70, AlertSustainSeconds = 5 };
        // Only the memory-app key has a text; every other key returns null. The app is labelled by
        // the exe name of its root process.
        var rules = new AlertRules(settings, launch,
            key => key == AlertRules.MemoryAppTextKey ? "Memory is {0}% full. {1} is using {2}." : null,
            g => g.Root.ExeName);

        // Memory is over the line from the start, but the quiet time neither warns nor starts the sustain.
        Assert.Empty(rules.Evaluate(snap, launch + TimeSpan.FromSeconds(29)));
        // The reading taken exactly when the quiet ends still raises nothing.
        Assert.Empty(rules.Evaluate(snap, launch + AlertRules.StartupQuiet));
        // Five seconds after the quiet ends, the sustain set in the settings is met and exactly
        // one alert is raised.
        var alert = Assert.Single(rules.Evaluate(snap, launch + AlertRules.StartupQuiet + TimeSpan.FromSeconds(5)));

        Assert.Equal(AlertRules.MemoryKind, alert.Kind);
        // The placeholders take the percent, the label and the amount in that order. Only the
        // prefix is checked, so how the amount is formatted does not matter.
        Assert.StartsWith("Memory is 78% full. msedge.exe is using ", alert.Message);
        // The alert names Edge's group, which is the biggest app in the demo snapshot.
        Assert.Equal(snap.Groups.Single(g => g.Root.Id.Pid == DemoData.EdgePid).Key, alert.GroupKey);
    }

    [Fact]
    public void Usual_memory_is_saved_loaded_and_forgotten()
    {
        var path = Path.Combine(_dir, "FreeMyMemory.baseline.json");
        var store = new UsualMemoryStore(path);
        // A missing file loads as empty usual memory, with no note for the user.
        var usual = store.Load(out var note);
        Assert.Null(note);

        // This records a single reading for Notepad: 300 << 20 bytes, which is 300 MiB.
        usual.Record([("notepad.exe", 300L << 20)], new DateOnly(2026, 11, 2));
        // Saving clears Changed, so a second SaveIfChanged would have nothing to write.
        store.SaveIfChanged(usual);
        Assert.False(usual.Changed);

        var loaded = new UsualMemoryStore(path).Load(out note);
        Assert.Null(note);
        // A second store reading the same file sees the one recorded reading as one minute.
        Assert.Equal(1, loaded.MinutesOf("notepad.exe"));

        // Forget reports success, empties the loaded data and deletes the file.
        Assert.True(store.Forget(loaded));
        Assert.Equal(0, loaded.Count);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void An_unreadable_usual_memory_file_is_moved_aside_not_overwritten()
    {
        var path = Path.Combine(_dir, "FreeMyMemory.baseline.json");
        // The file declares a version the store does not read.
        File.WriteAllText(path, "{\"version\":99}");

        var usual = new UsualMemoryStore(path).Load(out var note);

        Assert.NotNull(note);
        Assert.Equal(0, usual.Count);
        // The unreadable file is moved aside with its contents unchanged, so a later save cannot
        // overwrite what was in it.
        Assert.False(File.Exists(path));
        Assert.Equal("{\"version\":99}", File.ReadAllText(path + ".unreadable"));
    }
}
