/*
 * Reads the program's command line into CliOptions. The flag spellings live here and nowhere
 * else: callers that build a command line use these constants. An option that takes a value reads
 * the argument after it, unless that argument is itself a flag.
 */
namespace FreeMyMemory.Core.SystemInfo;

/// <summary>What the command line asks for.</summary>
/// <param name="Demo">Run on the built-in demo PC.</param>
/// <param name="DemoRefused">A demo request mixed with a mode that would act on this PC or hand over to another copy; it must not run.</param>
/// <param name="Cleanup">Remove what the program registered on this PC, then exit.</param>
/// <param name="RestoreAll">Turn everything the program turned off back on, then exit.</param>
/// <param name="ToastActivated">Started by a toast click.</param>
/// <param name="Relaunched">Started by a copy that is about to exit (e.g. the elevated restart).</param>
/// <param name="Tray">Start hidden in the tray.</param>
/// <param name="Page">The page to open (one of <see cref="CommandLine.Pages"/>).</param>
/// <param name="Tab">The Settings tab to open: "safemode" or "about".</param>
/// <param name="ForSid">Another account's SID whose items an elevated copy shows.</param>
/// <param name="DemoPage">The demo's opening scene: a page, "free-it-now" or "tray".</param>
/// <param name="DemoTheme">The demo's theme: "light", else dark.</param>
/// <param name="DemoUpdate">A version the demo shows as an available update.</param>
public sealed record CliOptions(
    bool Demo, bool DemoRefused, bool Cleanup, bool RestoreAll, bool ToastActivated, bool Relaunched, bool Tray,
    string? Page, string? Tab, string? ForSid, string? DemoPage, string? DemoTheme, string? DemoUpdate);

/// <summary>The command line's flags and their reading.</summary>
public static class CommandLine
{
    /// <summary>Runs the demo.</summary>
    public const string Demo = "--demo";
    /// <summary>Given by Windows when a toast click starts the program.</summary>
    public const string ToastActivated = "-ToastActivated";
    /// <summary>Starts hidden in the tray.</summary>
    public const string Tray = "--tray";
    /// <summary>Followed by the page to open.</summary>
    public const string Page = "--page";
    /// <summary>Followed by the Settings tab to open.</summary>
    public const string Tab = "--tab";
    /// <summary>Removes the program's registrations and exits.</summary>
    public const string Cleanup = "--cleanup";
    /// <summary>Turns everything back on and exits.</summary>
    public const string RestoreAll = "--restore-all";
    /// <summary>Marks a copy started by one that is exiting.</summary>
    public const string Relaunched = "--relaunched";
    /// <summary>Followed by the SID of the account whose items to show.</summary>
    public const string ForSid = "--for-sid";
    /// <summary>Followed by the demo's opening scene.</summary>
    public const string DemoPage = "--demo-page";
    /// <summary>Followed by the demo's theme.</summary>
    public const string DemoTheme = "--demo-theme";
    /// <summary>Followed by the version the demo shows as an update.</summary>
    public const string DemoUpdate = "--demo-update";

    /// <summary>The pages a command line may open, by key.</summary>
    public static IReadOnlyList<string> Pages { get; } =
        ["home", "apps", "background", "startup", "turnedoff", "performance", "settings"];

    /// <summary>Whether the arguments ask for the demo; agrees with <see cref="Parse"/>'s Demo.</summary>
    public static bool HasDemo(string[] args) => args.Any(a => Is(a, Demo));

    /// <summary>Reads the arguments; unknown ones are ignored.</summary>
    public static CliOptions Parse(string[] args)
    {
        bool Has(string flag) => args.Any(a => Is(a, flag));
        string? ValueOf(string option)
        {
            int i = Array.FindIndex(args, a => Is(a, option));
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[i + 1] : null;
        }

        bool demo = HasDemo(args);
        bool cleanup = Has(Cleanup), restoreAll = Has(RestoreAll), toast = Has(ToastActivated), relaunched = Has(Relaunched);
        string? forSid = ValueOf(ForSid);
        return new CliOptions(
            Demo: demo,
            DemoRefused: demo && (cleanup || restoreAll || toast || relaunched || forSid is not null),
            Cleanup: cleanup,
            RestoreAll: restoreAll,
            ToastActivated: toast,
            Relaunched: relaunched,
            Tray: Has(Tray),
            Page: ValueOf(Page),
            Tab: ValueOf(Tab),
            ForSid: forSid,
            DemoPage: ValueOf(DemoPage),
            DemoTheme: ValueOf(DemoTheme),
            DemoUpdate: ValueOf(DemoUpdate));
    }

    /// <summary>The ordinary page a demo scene opens on: "free-it-now" opens over Home, a page key is itself, anything else null.</summary>
    public static string? PageOfDemoPage(string? demoPage) =>
        demoPage == "free-it-now" ? "home" : Pages.FirstOrDefault(p => p == demoPage);

    private static bool Is(string arg, string flag) => string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase);
}
