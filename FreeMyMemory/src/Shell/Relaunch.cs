/*
 * The command line for the elevated copy that replaces this one: marked as relaunched, on the page
 * (and Settings tab) the user was on, showing the given account's items.
 */
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Shell;

/// <summary>Arguments for a restart as administrator, spelled as CommandLine.Parse reads them.</summary>
public static class Relaunch
{
    /// <summary>The arguments that reopen the window on <paramref name="page"/> for account <paramref name="sid"/>.</summary>
    public static string ForWindow(string page, string? sid, string? tab)
    {
        var args = new List<string> { CommandLine.Relaunched, CommandLine.Page, page };
        if (tab is not null) args.AddRange([CommandLine.Tab, tab]);
        if (sid is not null) args.AddRange([CommandLine.ForSid, sid]);
        return string.Join(' ', args);
    }
}
