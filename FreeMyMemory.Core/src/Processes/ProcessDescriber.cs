/*
 * Builds the short line the Apps list shows under a windowed group: the files its processes were
 * started on (a script, a document, a jar), taken from their command lines. Switches and the
 * program itself are skipped, so a group started with switches only adds nothing.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>What a group is running, from its command lines.</summary>
public static class ProcessDescriber
{
    /// <summary>At most this many names are listed.</summary>
    private const int MaxNames = 3;

    /// <summary>
    /// The distinct file names the group's processes were started on, root first, joined by
    /// ", "; empty when there are none.
    /// </summary>
    public static string LiveContext(AppGroup group, Func<ProcessIdentity, string?> commandLine)
    {
        var names = new List<string>();
        foreach (var p in group.Members)
        {
            if (names.Count == MaxNames) break;
            if (commandLine(p.Id) is not { } line) continue;
            // The first argument that is not a switch is what the program was started on.
            var target = BrowserCommandLine.Arguments(line).Skip(1)
                .FirstOrDefault(a => a.Length > 0 && a[0] is not ('-' or '/') && !a.Contains("://"));
            if (BrowserCommandLine.Leaf(target) is { } name
                && !name.Equals(p.ExeName, StringComparison.OrdinalIgnoreCase)
                && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }
        return string.Join(", ", names);
    }
}
