/*
 * The wire format between copies of the program: a list of "page=…" and "tab=…" lines, sent by a
 * second copy (from its command line) or a toast-started copy (from the click) and read back by
 * the running copy as one InstanceCommand. No lines means "show the window".
 */
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Shell;

/// <summary>What another copy asks the running one to show; both null = the window as it is.</summary>
public sealed record InstanceCommand(string? Page, string? Tab);

/// <summary>Builds and reads the lines one copy sends another.</summary>
public static class InstanceMessages
{
    const string PagePrefix = "page=";
    const string TabPrefix = "tab=";

    /// <summary>The lines for a toast click: Home opens home, About the About tab of Settings, Window or none the window.</summary>
    public static IReadOnlyList<string> ForToast(ToastAction? click) =>
        click is { } action ? For(ToastActions.Target(action)) : [];

    /// <summary>The lines for a second copy's command line: its page and tab.</summary>
    public static IReadOnlyList<string> ForArgs(string[] args)
    {
        var options = CommandLine.Parse(args);
        return For((options.Page, options.Tab));
    }

    /// <summary>The command the running copy carries out for the lines it received.</summary>
    public static InstanceCommand Read(IEnumerable<string> lines)
    {
        string? page = null, tab = null;
        foreach (var line in lines)
        {
            if (line.StartsWith(PagePrefix, StringComparison.Ordinal)) page = line[PagePrefix.Length..];
            else if (line.StartsWith(TabPrefix, StringComparison.Ordinal)) tab = line[TabPrefix.Length..];
        }
        return new InstanceCommand(page, tab);
    }

    static IReadOnlyList<string> For((string? Page, string? Tab) target)
    {
        var lines = new List<string>(2);
        if (target.Page is { Length: > 0 } page) lines.Add(PagePrefix + page);
        if (target.Tab is { Length: > 0 } tab) lines.Add(TabPrefix + tab);
        return lines;
    }
}
