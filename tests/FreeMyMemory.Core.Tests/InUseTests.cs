/*
 * Tests of the in-use rules over a series of readings: CPU work, sound, recent foreground use,
 * how long a signal holds, and connections on a listening port.
 */
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using static FreeMyMemory.Core.Tests.ProcessesTests;

namespace FreeMyMemory.Core.Tests;

public class InUseTests
{
    /// <summary>
    /// This reading has no sound and no foreground.
    /// </summary>
    private static readonly ActivityReading Quiet = ActivityReading.Nothing;

    /// <summary>An app (root 10 with a helper child 11) under explorer, at the given CPU.</summary>
    private static (IReadOnlyList<ProcessSample> Processes, AppGroup App) Machine(double cpu)
    {
        // P is imported from ProcessesTests. Pid 10 has the window and the given CPU; helper 11 is
        // its child.
        var processes = new List<ProcessSample> { P(5, 0, "explorer.exe", -60), P(10, 5, "app.exe", -30, cpu: cpu, windows: 1), P(11, 10, "app.exe", -29) };
        // The grouper is called with a predicate that is false for every process, and the group
        // rooted at pid 10 is kept.
        return (processes, ProcessGrouper.Group(processes, _ => false).Single(g => g.Root.Id.Pid == 10));
    }

    /// <summary>Observes every two seconds from <paramref name="from"/> for the given span.</summary>
    private static DateTime Run(InUseTracker t, DateTime from, TimeSpan span, double cpu, ActivityReading activity)
    {
        var (processes, app) = Machine(cpu);
        var now = from;
        // The loop observes every 2 s, including the end of the span.
        for (; now <= from + span; now += TimeSpan.FromSeconds(2)) t.Observe(now, processes, [app], activity);
        // It returns the time of the last observation, not the time one step past it.
        return now - TimeSpan.FromSeconds(2);
    }

    [Fact]
    public void Working_app_is_just_seen_then_in_use_by_cpu()
    {
        // The lookup reports no foreground use for any pid.
        var t = new InUseTracker(4, _ => null);
        var app = Machine(2).App;

        var first = Run(t, T0, TimeSpan.Zero, 2, Quiet);
        // A single reading marks the app as just seen as well as working.
        Assert.Equal(InUseReason.JustSeen | InUseReason.Working, t.Check(app, null, first));

        var later = Run(t, first + TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60), 2, Quiet);
        Assert.Equal(InUseReason.Working, t.Check(app, null, later));
        Assert.False(t.IsLearning(later));
    }

    [Fact]
    public void Work_nobody_engages_with_for_half_an_hour_turns_busy_unused()
    {
        var t = new InUseTracker(4, _ => null);
        var app = Machine(2).App;

        // Just under BusyUnusedAfter of quiet work, the app is not yet treated as busy but unused.
        var end = Run(t, T0, InUseTracker.BusyUnusedAfter - TimeSpan.FromMinutes(1), 2, Quiet);
        Assert.False(t.IsBusyUnused(app, null, end));

        end = Run(t, end + TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(2), 2, Quiet);
        Assert.True(t.IsBusyUnused(app, null, end));
        Assert.Equal(InUseReason.None, t.Check(app, null, end));
        // Once busy unused, the work no longer counts as use, either from history or from a fresh
        // reading.
        Assert.Equal(InUseReason.None, t.CheckNow(app, null, Machine(2).Processes, Quiet, end));
    }

    [Fact]
    public void Sound_holds_for_three_minutes_and_quiet_idle_is_not_in_use()
    {
        var t = new InUseTracker(4, _ => null);
        var app = Machine(0).App;
        // The sound is on helper pid 11 but counts for the whole group.
        var loud = new ActivityReading(new Dictionary<int, double> { [11] = 0.02 }, new HashSet<int>());

        var end = Run(t, T0, TimeSpan.FromSeconds(60), 0, loud);
        Assert.Equal(InUseReason.Sound, t.Check(app, null, end));

        // A softer level still counts as sound.
        end = Run(t, end + TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(170), 0,
            new ActivityReading(new Dictionary<int, double> { [11] = 0.005 }, new HashSet<int>()));
        Assert.Equal(InUseReason.Sound, t.Check(app, null, end));
        // Ten seconds past the last sound reading the sound hold is over; only JustSeen is masked
        // out.
        Assert.Equal(InUseReason.None, t.Check(app, null, end + TimeSpan.FromSeconds(10)) & ~InUseReason.JustSeen);
        end = Run(t, end + TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), 0, Quiet);
        Assert.Equal(InUseReason.None, t.Check(app, null, end));
    }

    [Fact]
    public void Recent_foreground_counts_for_two_minutes()
    {
        var seen = T0.AddSeconds(30);
        // Pid 11 was last in the foreground 30 s after the start.
        var t = new InUseTracker(4, pid => pid == 11 ? seen : null);
        var app = Machine(0).App;

        var end = Run(t, T0, TimeSpan.FromSeconds(90), 0, Quiet);
        // At the 90 s mark, the foreground use was 60 s ago, so it counts.
        Assert.Equal(InUseReason.RecentlyUsed, t.Check(app, null, end));

        // The last reading here is at 152 s, which is 122 s after the foreground use and past the
        // two minutes.
        end = Run(t, end + TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60), 0, Quiet);
        Assert.Equal(InUseReason.None, t.Check(app, null, end));
    }

    [Fact]
    public void Connected_means_an_accepted_connection_on_a_port_the_tree_listens_on()
    {
        int[] tree = [10, 11];
        // The tree listens on 9222. The accepted row is a connection taken in on that port, from
        // remote port 50123.
        TcpRow listen = new(11, TcpState.Listen, 9222, false);
        TcpRow accepted = new(11, TcpState.Established, 9222, true, 50123, true);
        TcpRow outgoing = new(10, TcpState.Established, 50500, true, 443);
        TcpRow client = new(77, TcpState.Established, 50123, true, 9222, true);

        Assert.True(TcpTable.IsConnected(tree, [listen, accepted]));
        // An outgoing connection to port 443 does not count as connected.
        Assert.False(TcpTable.IsConnected(tree, [listen, outgoing]));
        // A client in another process connected to a port the tree listens on counts as seen.
        Assert.True(TcpTable.SeenOnPorts(TcpTable.ListeningPorts(tree, [listen, client]), [listen, client]));
        // A row that is neither listening nor established on that port does not.
        Assert.False(TcpTable.SeenOnPorts(TcpTable.ListeningPorts(tree, [listen]), [listen, new TcpRow(77, TcpState.Other, 9222, false)]));
    }
}
