/*
 * Tests of the process readers' pure rules: grouping samples into apps, reading browser command
 * lines, finding a console group's host, describing a group, counting windows, and the history ring.
 */
using FreeMyMemory.Core.Metrics;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Tests;

public class ProcessesTests
{
    /// <summary>
    /// Fixed base time that every sample's start time is offset from, so start-order comparisons
    /// between parent and child come out the same on every run.
    /// </summary>
    internal static readonly DateTime T0 = new(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a sample whose identity is the pid plus a start time of T0 + startMin minutes; mb is
    /// shifted left by 20 to give bytes for both byte fields, so mb 300 becomes 300 &lt;&lt; 20 =
    /// 314,572,800.
    /// </summary>
    internal static ProcessSample P(int pid, int parent, string exe, int startMin = 0, long mb = 10,
        double cpu = 0, int windows = 0, int session = 1, bool critical = false) =>
        new(new ProcessIdentity(pid, T0.AddMinutes(startMin)), parent, exe, "",
            mb << 20, mb << 20, cpu, 0, 0, windows, session, critical);

    /// <summary>
    /// The single temporary folder that Parse and IsUnder treat as the parent of throwaway
    /// profiles.
    /// </summary>
    private static readonly string[] Temp = [@"C:\Temp"];

    [Fact]
    public void Groups_roots_with_their_descendants_and_totals()
    {
        // Command lines keyed by pid; GetValueOrDefault returns null for any other pid, so only
        // these four samples have a line to read.
        var lines = new Dictionary<int, string>
        {
            [10] = "\"msedge.exe\" --profile-directory=Default",
            [11] = "\"msedge.exe\" --type=renderer",
            [21] = "\"msedge.exe\" --headless=new --user-data-dir=C:\\Temp\\p1",
            [22] = "\"msedge.exe\" --type=renderer --headless=new",
        };
        // Tree: 1 → 2 → 40 is the system chain, and 5 has children 10 and 20. Under them are 10 →
        // 11, 20 → 21 → 22 and 20 → 23, while 30 names 20 as its parent.
        var processes = new List<ProcessSample>
        {
            P(1, 0, "wininit.exe", critical: true, session: 0),
            P(2, 1, "services.exe", 1, critical: true, session: 0),
            P(5, 0, "explorer.exe", 2, windows: 1),
            P(10, 5, "msedge.exe", 10, mb: 300, cpu: 1, windows: 2),
            P(11, 10, "msedge.exe", 11, mb: 200, cpu: 0.5),
            P(20, 5, "node.exe", 20, mb: 50),
            P(21, 20, "msedge.exe", 21, mb: 100),   // a browser root under an app: its own group
            P(22, 21, "msedge.exe", 22, mb: 40),
            P(23, 20, "python.exe", 23, mb: 30),
            P(30, 20, "worker.exe", -5),            // started before its "parent": a reused pid
            P(40, 2, "spooler.exe", 3, session: 0),
        };

        // BrowserRoots turns the line lookup into a predicate over identities, and Group uses that
        // predicate to start a new group even below another app.
        var groups = ProcessGrouper.Group(processes,
            ProcessGrouper.BrowserRoots(id => lines.GetValueOrDefault(id.Pid)));

        // Keys are the exe name, then '#', then the root pid, listed in root order. services.exe
        // and spooler.exe each get their own group although both have a parent, and worker.exe
        // gets one because it started before pid 20.
        Assert.Equal(["wininit.exe#1", "services.exe#2", "explorer.exe#5", "msedge.exe#10", "node.exe#20",
            "msedge.exe#21", "worker.exe#30", "spooler.exe#40"], groups.Select(g => g.Key));
        var edge = groups.Single(g => g.Key == "msedge.exe#10");
        Assert.Equal([10, 11], edge.Members.Select(m => m.Id.Pid));
        // 300 MB + 200 MB gives 500 << 20 bytes; CPU is 1 + 0.5, and windows are 2 + 0.
        Assert.Equal(500L << 20, edge.TotalPrivateBytes);
        Assert.Equal(1.5, edge.TotalCpuPercent);
        Assert.Equal(2, edge.TotalWindows);
        // Pid 21 leaves to head its own browser group and pid 30 is kept out by its earlier start,
        // so node keeps only itself and 23.
        Assert.Equal([20, 23], groups.Single(g => g.Key == "node.exe#20").Members.Select(m => m.Id.Pid));
        Assert.Equal([21, 22], groups.Single(g => g.Key == "msedge.exe#21").Members.Select(m => m.Id.Pid));
        // Each sample lands in exactly one group.
        Assert.Equal(processes.Count, groups.Sum(g => g.Members.Count));
    }

    [Fact]
    public void Browser_without_a_readable_line_joins_its_parent()
    {
        // A null line means the chrome child can't be read as a root, so it stays inside node's
        // group.
        var groups = ProcessGrouper.Group([P(20, 0, "node.exe"), P(21, 20, "chrome.exe", 1)],
            ProcessGrouper.BrowserRoots(_ => null));

        Assert.Equal([20, 21], Assert.Single(groups).Members.Select(m => m.Id.Pid));
    }

    [Fact]
    public void Parses_a_headless_launch_on_a_temp_profile()
    {
        // The quoted --user-data-dir value comes back without quotes, and because it lies under
        // C:\Temp the TempProfile flag joins Headless and RemoteDebugging.
        var launch = BrowserCommandLine.Parse("msedge.exe",
            "\"msedge.exe\" --headless=new --remote-debugging-port=0 --user-data-dir=\"C:\\Temp\\test-profile-1\" about:blank", Temp);

        Assert.True(launch.IsRoot);
        Assert.Equal(HiddenCopyFlags.Headless | HiddenCopyFlags.RemoteDebugging | HiddenCopyFlags.TempProfile, launch.Flags);
        Assert.Equal(@"C:\Temp\test-profile-1", launch.ProfileDir);
        Assert.True(launch.HasPort);
        Assert.False(launch.ParentUnknown);
        Assert.Equal("test-profile-1", BrowserCommandLine.Leaf(launch.ProfileDir));
    }

    /// <summary>
    /// A --type= or -contentproc child is never a root, but it still reports the flags it carries.
    /// A plain profile launch is a root with no flags, and a null line gives neither. A non-browser
    /// exe with --headless is not a root but is still flagged. D:\Profiles is outside the temp
    /// folder, so it adds no TempProfile flag.
    /// </summary>
    [Theory]
    [InlineData("msedge.exe", "\"msedge.exe\" --type=renderer --headless=new", false, HiddenCopyFlags.Headless)]
    [InlineData("chrome.exe", "chrome.exe --enable-automation --remote-debugging-pipe --user-data-dir=D:\\Profiles\\x", true,
        HiddenCopyFlags.Automation | HiddenCopyFlags.RemoteDebugging)]
    [InlineData("firefox.exe", "firefox.exe -contentproc -isForBrowser", false, HiddenCopyFlags.None)]
    [InlineData("firefox.exe", "firefox.exe -headless -profile C:\\Temp\\ff", true, HiddenCopyFlags.Headless | HiddenCopyFlags.TempProfile)]
    [InlineData("msedge.exe", "\"msedge.exe\" --profile-directory=Default", true, HiddenCopyFlags.None)]
    [InlineData("msedge.exe", null, false, HiddenCopyFlags.None)]
    [InlineData("node.exe", "node.exe --headless", false, HiddenCopyFlags.Headless)]
    public void Reads_root_and_flags(string exe, string? line, bool root, HiddenCopyFlags flags)
    {
        var launch = BrowserCommandLine.Parse(exe, line, Temp);

        Assert.Equal(root, launch.IsRoot);
        Assert.Equal(flags, launch.Flags);
    }

    [Fact]
    public void A_temp_prefix_is_not_a_parent_folder()
    {
        // C:\Temporary shares the text prefix C:\Temp but is not inside it. A quoted path with a
        // trailing backslash normalizes and counts as inside, and a blank quoted value normalizes
        // to null.
        Assert.False(BrowserCommandLine.IsUnder(BrowserCommandLine.Normalize(@"C:\Temporary\p")!, Temp));
        Assert.True(BrowserCommandLine.IsUnder(BrowserCommandLine.Normalize(@"""C:\Temp\""")!, Temp));
        Assert.Null(BrowserCommandLine.Normalize(" \"\" "));
    }

    [Fact]
    public void Finds_the_terminal_a_windowless_console_group_runs_in()
    {
        // Two chains: terminal 50 (one window) → OpenConsole 51 → pwsh 52 → node 53, and cmd 60
        // (one window) → conhost 61.
        var processes = new List<ProcessSample>
        {
            P(5, 0, "explorer.exe", windows: 1),
            P(50, 5, "WindowsTerminal.exe", 1, windows: 1),
            P(51, 50, "OpenConsole.exe", 2),
            P(52, 51, "pwsh.exe", 3),
            P(53, 52, "node.exe", 4),
            P(60, 5, "cmd.exe", 5, windows: 1),
            P(61, 60, "conhost.exe", 6),
        };
        // With no browser roots the split comes from the tree alone: OpenConsole stays with the
        // terminal, while pwsh heads its own group with node.
        var groups = ProcessGrouper.Group(processes, _ => false);
        var byPid = ConsoleHosts.ByPid(processes);
        var shell = groups.Single(g => g.Root.Id.Pid == 52);

        Assert.Equal([50, 51], groups.Single(g => g.Root.Id.Pid == 50).Members.Select(m => m.Id.Pid));
        Assert.Equal([52, 53], shell.Members.Select(m => m.Id.Pid));
        // The shell group's expected host is the terminal process 50, not OpenConsole 51. The cmd
        // group and the terminal's own group both expect null.
        Assert.Equal(50, ConsoleHosts.FindHost(shell, byPid)?.Id.Pid);
        Assert.Null(ConsoleHosts.FindHost(groups.Single(g => g.Root.Id.Pid == 60), byPid));
        Assert.Null(ConsoleHosts.FindHost(groups.Single(g => g.Root.Id.Pid == 50), byPid));
        Assert.True(ConsoleHosts.IsHost("conhost.exe"));
        Assert.False(ConsoleHosts.IsHost("cmd.exe"));
    }

    [Fact]
    public void Describes_the_files_a_group_runs()
    {
        // Pids 21 and 22 are children of 20, so all three end up in the one group taken with [0].
        var group = ProcessGrouper.Group([P(20, 0, "python.exe"), P(21, 20, "python.exe", 1), P(22, 20, "node.exe", 2)], _ => false)[0];
        var lines = new Dictionary<int, string>
        {
            [20] = "python.exe -u C:\\work\\manage.py runserver",
            [21] = "python.exe -u C:\\work\\manage.py runserver",
            [22] = "\"node.exe\" --inspect https://example.test/x",
        };

        // Two members run the same script and node's line holds only a URL, yet the expected
        // result is manage.py named once.
        Assert.Equal("manage.py", ProcessDescriber.LiveContext(group, id => lines.GetValueOrDefault(id.Pid)));
    }

    [Fact]
    public void Counts_user_facing_windows_and_credits_a_frame_to_its_app()
    {
        // The frame flag is set only when frameOf is given, and frameOf lists the pids the frame
        // is credited to.
        static WindowInfo W(int pid, bool visible = true, bool owner = false, bool cloaked = false, bool title = true,
            int[]? frameOf = null, bool otherDesktop = false) =>
            new(0, pid, visible, owner, cloaked, title, frameOf is not null, frameOf ?? [], OnVirtualDesktop: otherDesktop);

        // Pid 1 counts twice. Hidden, owned, untitled and plain cloaked windows drop out, while
        // the cloaked window on another virtual desktop still counts for pid 6. The two frames
        // yield one window each for pids 7 and 8.
        var counts = WindowEnumerator.Count([W(1), W(1), W(2, visible: false), W(3, owner: true), W(4, title: false),
            W(5, cloaked: true), W(6, cloaked: true, otherDesktop: true), W(7, frameOf: [7, 8]), W(7, frameOf: [7])]);

        Assert.Equal(new Dictionary<int, int> { [1] = 2, [6] = 1, [8] = 1, [7] = 1 }, counts);
    }

    [Fact]
    public void History_ring_keeps_its_last_points_in_order()
    {
        // Capacity 3: after five adds only 3, 4 and 5 remain, oldest first.
        var h = new History(3);
        foreach (var v in new double[] { 1, 2, 3, 4, 5 }) h.Add(v);

        // Values read before the sixth Add must still hold 3, 4, 5 afterwards, so Values is a
        // copy, not a live view of the ring.
        var values = h.Values;
        h.Add(6);

        Assert.Equal([3d, 4d, 5d], values);
        Assert.Equal([4d, 5d, 6d], h.Values);
    }
}
