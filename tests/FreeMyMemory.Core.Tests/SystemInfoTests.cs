/*
 * The command line, the Safe Mode attempt rules, and SafeModeFlow entering, leaving and cleaning
 * up through a recording command runner (no process is started).
 */
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Core.Tests;

public class SystemInfoTests
{
    [Fact]
    public void Parse_reads_the_elevated_relaunch_line()
    {
        // Options that take a value consume the next argument; bare switches only set their
        // booleans.
        var o = CommandLine.Parse(["--page", "settings", "--tab", "safemode", "--relaunched", "--for-sid", "S-1-5-21-7", "--tray"]);
        Assert.Equal(("settings", "safemode", "S-1-5-21-7"), (o.Page, o.Tab, o.ForSid));
        Assert.True(o.Relaunched && o.Tray);
        Assert.False(o.Demo || o.Cleanup || o.RestoreAll || o.ToastActivated);
    }

    [Fact]
    public void Parse_reads_the_demo_options_and_maps_the_demo_page()
    {
        // The demo page name maps to a real page: free-it-now shows home, and tray has no page, so
        // it maps to null.
        var o = CommandLine.Parse(["--demo", "--demo-page", "free-it-now", "--demo-theme", "light", "--demo-update", "9.9.9"]);
        Assert.True(o.Demo);
        Assert.False(o.DemoRefused);
        Assert.Equal(("free-it-now", "light", "9.9.9"), (o.DemoPage, o.DemoTheme, o.DemoUpdate));
        Assert.Equal("home", CommandLine.PageOfDemoPage(o.DemoPage));
        Assert.Null(CommandLine.PageOfDemoPage("tray"));
    }

    /// <summary>
    /// A single dash is not a switch, and --DEMO matches regardless of case. --demo-page alone does
    /// not turn demo on. --demo is still seen when it follows --page. Demo combined with --cleanup
    /// or --for-sid is refused.
    /// </summary>
    [Theory]
    [InlineData(false, "-ToastActivated")]
    [InlineData(true, "--DEMO")]
    [InlineData(false, "--demo-page", "tray")]
    [InlineData(true, "--page", "--demo")]
    [InlineData(true, "--demo", "--cleanup")]
    [InlineData(true, "--demo", "--for-sid", "S-1-5-21-7")]
    public void HasDemo_agrees_with_Parse_and_mixed_demos_are_refused(bool demo, params string[] args)
    {
        var o = CommandLine.Parse(args);
        Assert.Equal(demo, CommandLine.HasDemo(args));
        Assert.Equal(demo, o.Demo);
        Assert.Equal(demo && (o.Cleanup || o.ForSid is not null), o.DemoRefused);
    }

    /// <summary>
    /// Boot that every case offsets from; Pending was requested two hours after it.
    /// </summary>
    static readonly DateTime Boot = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
    static readonly SafeModeAttempt Pending = new(Boot.AddHours(2), Boot, SafeModeKind.Minimal);

    [Theory]
    [InlineData(true, 0, 1, SafeModeNotice.Arrived)]      // started inside Safe Mode
    [InlineData(false, 0.4, 1, SafeModeNotice.NotYet)]    // same boot, uptime jitter only
    [InlineData(false, 180, 1, SafeModeNotice.Missed)]    // only this boot since the request
    [InlineData(false, 180, 2, SafeModeNotice.Arrived)]   // a boot in between: Safe Mode came and went
    [InlineData(false, 180, null, SafeModeNotice.Unknown)] // the log can't be read
    public void Check_tells_what_became_of_the_request(bool inSafeMode, double bootMinutesLater, int? boots, SafeModeNotice expected)
    {
        // Records the time Check passes to the boot-count callback, which must be the request time
        // whenever the callback is called.
        DateTime? asked = null;
        // The arguments are the pending attempt, whether the program runs in Safe Mode, the
        // current boot time and now (Boot + 4 h). A boot 0.4 minutes later is treated as the same
        // boot, while 180 minutes is after the request at 120 minutes.
        var notice = SafeModeAttempts.Check(Pending, inSafeMode, Boot.AddMinutes(bootMinutesLater), Boot.AddHours(4),
                                            since => { asked = since; return boots; });
        Assert.Equal(expected, notice);
        // Clears is expected true for every notice except NotYet.
        Assert.Equal(expected != SafeModeNotice.NotYet, SafeModeAttempts.Clears(notice));
        if (asked is not null) Assert.Equal(Pending.RequestedUtc, asked);
    }

    [Fact]
    public void Check_gives_up_on_a_request_older_than_a_week()
    {
        // The request is nearly eight days old at this now, so Check returns Unknown even though
        // the callback reports one boot.
        var notice = SafeModeAttempts.Check(Pending, false, Boot.AddDays(8), Boot.AddDays(8), _ => 1);
        Assert.Equal(SafeModeNotice.Unknown, notice);
    }

    /// <summary>
    /// Identifier the fake runner reports for the copied entry, so every later bcdedit call must
    /// reuse it.
    /// </summary>
    const string Id = "{0a1b2c3d-0000-4000-8000-00000000000a}";

    /// <summary>
    /// Records each call as tool plus args. It returns exit code 1 only when args start with
    /// FailOn, a /copy reply that carries Id, and EnumOutput for /enum.
    /// </summary>
    sealed class Runner
    {
        public List<string> Calls { get; } = [];
        public string? FailOn { get; init; }
        public string EnumOutput { get; init; } = "";

        public Task<(int Code, string Output)> Run(SafeModeCommand c)
        {
            Calls.Add(c.Tool + " " + c.Args);
            int code = FailOn is not null && c.Args.StartsWith(FailOn, StringComparison.Ordinal) ? 1 : 0;
            string output = c.Args.StartsWith("/copy") ? $"The entry was successfully copied to {Id}."
                          : c.Args.StartsWith("/enum") ? EnumOutput : "The operation completed successfully.";
            return Task.FromResult((code, output));
        }
    }

    sealed class Memory : ISafeModeMemory
    {
        public SafeModeAttempt? Pending { get; set; }
        public DateTime? UpdatesWaitingSeenBootUtc { get; set; }
    }

    /// <summary>
    /// The confirm callback logs each key it is asked and always agrees, and the text lookup
    /// returns the key itself. The blocker is fixed, boot defaults to Boot, and the clock reads
    /// Boot + 1 h, which becomes the request time.
    /// </summary>
    static SafeModeFlow Flow(Runner runner, bool inSafeMode = false, Memory? memory = null,
                             SafeModeBlocker blocker = SafeModeBlocker.None, Func<DateTime>? boot = null,
                             List<string>? asked = null) =>
        new(true, inSafeMode, key => { asked?.Add(key); return Task.FromResult(true); }, key => key, runner.Run,
            _ => blocker, memory, boot ?? (() => Boot), () => Boot.AddHours(1));

    [Theory]
    [InlineData(SafeModeKind.Minimal, "minimal")]
    [InlineData(SafeModeKind.Network, "network")]
    public async Task Enter_prepares_a_one_time_safe_boot_then_restarts(SafeModeKind kind, string safeboot)
    {
        var runner = new Runner();
        var memory = new Memory();
        Assert.Equal(SafeModeOutcome.Started, await Flow(runner, memory: memory).EnterAsync(kind));
        // The current entry is copied under the program's description, the copy is set to safe
        // boot, removed from the menu and booted once, and only then does the machine restart.
        Assert.Equal(
        [
            $"bcdedit /copy {{current}} /d \"{SafeModeService.EntryDescription}\"",
            $"bcdedit /set {Id} safeboot {safeboot}",
            $"bcdedit /displayorder {Id} /remove",
            $"bcdedit /bootsequence {Id}",
            "shutdown /r /t 0",
        ], runner.Calls);
        // The remembered attempt holds the clock time as the request, the current boot and the
        // kind.
        Assert.Equal(new SafeModeAttempt(Boot.AddHours(1), Boot, kind), memory.Pending);
    }

    /// <summary>
    /// DemoData.SafeModeRunner's replies are enough for EnterAsync to report Started, with the
    /// optional arguments left out.
    /// </summary>
    [Fact]
    public async Task The_demo_runner_answers_well_enough_to_start() =>
        Assert.Equal(SafeModeOutcome.Started, await new SafeModeFlow(true, false, _ => Task.FromResult(true), k => k,
            DemoData.SafeModeRunner).EnterAsync(SafeModeKind.Network));

    [Fact]
    public async Task Enter_that_fails_midway_does_not_restart_and_forgets_the_request()
    {
        // The failure hits /bootsequence, the fourth step, after the entry is already made.
        var runner = new Runner { FailOn = "/bootsequence" };
        var memory = new Memory();
        Assert.Equal(SafeModeOutcome.Failed, await Flow(runner, memory: memory).EnterAsync(SafeModeKind.Minimal));
        Assert.DoesNotContain(runner.Calls, c => c.StartsWith("shutdown"));
        Assert.Null(memory.Pending);
    }

    [Fact]
    public async Task Waiting_updates_block_until_a_restart_then_ask_first()
    {
        var runner = new Runner();
        var memory = new Memory();
        var asked = new List<string>();
        var boot = Boot;
        // The lambda captures the local boot, so the test can move the boot time between calls.
        var flow = Flow(runner, memory: memory, blocker: SafeModeBlocker.UpdatesWaiting, boot: () => boot, asked: asked);
        Assert.Equal(SafeModeOutcome.UpdatesWaiting, await flow.EnterAsync(SafeModeKind.Minimal));
        boot = Boot.AddSeconds(20);   // same boot, read again with jitter
        Assert.Equal(SafeModeOutcome.UpdatesWaiting, await flow.EnterAsync(SafeModeKind.Minimal));
        // The boot seen when updates were waiting stays at the first reading; 20 seconds of jitter
        // counts as the same boot.
        Assert.Equal(Boot, memory.UpdatesWaitingSeenBootUtc);
        boot = Boot.AddHours(5);      // restarted since
        Assert.Equal(SafeModeOutcome.Started, await flow.EnterAsync(SafeModeKind.Minimal));
        // Across the three calls the only questions asked are the stuck-updates one and then the
        // Minimal confirmation, in that order.
        Assert.Equal([SafeModeFlow.UpdatesStuckKey, SafeModeFlow.ConfirmMinimalKey], asked);
    }

    [Fact]
    public async Task Leave_turns_safe_mode_off_and_restarts()
    {
        var runner = new Runner();
        Assert.Equal(SafeModeOutcome.Started, await Flow(runner, inSafeMode: true).LeaveAsync());
        // Leaving deletes the safeboot value from the current entry, then restarts.
        Assert.Equal(["bcdedit /deletevalue {current} safeboot", "shutdown /r /t 0"], runner.Calls);
    }

    [Fact]
    public async Task CleanUp_deletes_only_the_entries_this_program_made()
    {
        // This identifier is never deleted, although it appears in each entry's recoverysequence
        // line.
        const string other = "{11111111-2222-4333-8444-555555555555}";
        string Entry(string id, string description) =>
            $"Windows Boot Loader\n-------------------\nidentifier              {id}\ndevice                  partition=C:\n" +
            $"description             {description}\nrecoverysequence        {other}\n";
        // The enum reply holds three entries, and deleting the third fails through the FailOn
        // prefix.
        var runner = new Runner
        {
            EnumOutput = string.Join("\n", Entry(other, "Windows 11"), Entry(Id, SafeModeService.EntryDescription),
                                     Entry("{22222222-2222-4333-8444-555555555555}", SafeModeService.EntryDescription)),
            FailOn = "/delete {2222",
        };
        // Only the one successful deletion is counted, although both deletions are attempted.
        Assert.Equal(1, await Flow(runner).CleanUpAsync());
        Assert.Equal(["bcdedit /enum osloader /v", $"bcdedit /delete {Id}", "bcdedit /delete {22222222-2222-4333-8444-555555555555}"],
                     runner.Calls);
        // With inSafeMode true and an empty enum reply, the count expected is 0.
        Assert.Equal(0, await SafeModeService.CleanupStaleEntriesAsync(new Runner().Run, isAdmin: true, inSafeMode: true));
    }
}
