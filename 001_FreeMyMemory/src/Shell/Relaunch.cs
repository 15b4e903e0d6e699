/*
 * The command line for the elevated copy that replaces this one: marked as relaunched, on the page
 * (and Settings tab) the user was on, showing the given account's items.
 */
namespace FreeMyMemory.Shell;

/// <summary>Arguments for a restart as administrator, spelled as CommandLine.Parse reads them.</summary>
public static class Relaunch
{
    /// <summary>The arguments that reopen the window on <paramref name="page"/> for account <paramref name="sid"/>.</summary>
    public static string ForWindow(string page, string? sid, string? tab)
    {
        var args = new List<string> { "--relaunched", "--page", page };
        if (tab is not null) args.AddRange(["--tab", tab]);
        if (sid is not null) args.AddRange(["--for-sid", sid]);
        return string.Join(' ', args);
    }
}
