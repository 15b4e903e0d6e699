/*
 * Reads a browser process's command line: whether it is the browser's root process (no --type=,
 * or for Firefox no -contentproc), which notable switches it was started with (headless, remote
 * debugging, automation, a profile under a temp folder) and which profile folder it runs on. Also
 * the small folder helpers the hidden-copy rules compare profiles with. Pure.
 */
namespace FreeMyMemory.Core.Processes;

/// <summary>What a browser's command line says about its process.</summary>
public static class BrowserCommandLine
{
    /// <summary>The browsers whose profile folders BrowserFolders knows.</summary>
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge.exe", "chrome.exe", "brave.exe", "chromium.exe", "vivaldi.exe", "opera.exe", "firefox.exe",
    };

    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>Whether the exe (a name or a path) is one of the known browsers.</summary>
    public static bool IsBrowser(string exe) => Browsers.Contains(FileName(exe));

    /// <summary>
    /// The launch one command line describes. A null line says nothing: not a root, no flags.
    /// ParentUnknown is always false, since a command line cannot tell who started it.
    /// </summary>
    public static BrowserLaunch Parse(string exe, string? line, IReadOnlyList<string> tempFolders)
    {
        if (line is null) return new BrowserLaunch(false, HiddenCopyFlags.None, null, false, false);
        var args = Arguments(line).Skip(1).ToList();
        var isRoot = IsBrowser(exe) && !args.Any(a => Is(a, "--type") || Is(a, "-contentproc"));
        var flags = HiddenCopyFlags.None;
        string? profile = null;
        var hasPort = false;
        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];
            if (Is(a, "--headless") || Is(a, "-headless")) flags |= HiddenCopyFlags.Headless;
            else if (Is(a, "--remote-debugging-port") || Is(a, "--remote-debugging-pipe") || Is(a, "-start-debugger-server"))
            {
                flags |= HiddenCopyFlags.RemoteDebugging;
                hasPort = true;
            }
            else if (Is(a, "--enable-automation") || Is(a, "-marionette") || Is(a, "--marionette"))
                flags |= HiddenCopyFlags.Automation;
            else if (Is(a, "--user-data-dir") || Is(a, "-profile") || Is(a, "--profile"))
                profile = Value(a) ?? (i + 1 < args.Count ? args[++i] : null);
        }
        profile = Unquote(profile);
        if (Normalize(profile) is { } dir && IsUnder(dir, tempFolders)) flags |= HiddenCopyFlags.TempProfile;
        return new BrowserLaunch(isRoot, flags, profile, false, hasPort);
    }

    /// <summary>A folder as a full path without quotes or a trailing separator; null when empty.</summary>
    public static string? Normalize(string? dir)
    {
        var d = Unquote(dir);
        if (d is null) return null;
        try { d = Path.GetFullPath(d); }
        catch (Exception) { }
        return d.Length > 3 ? d.TrimEnd(Separators) : d;
    }

    /// <summary>Whether the folder is one of the roots or lies below one.</summary>
    public static bool IsUnder(string dir, IReadOnlyList<string> roots)
    {
        foreach (var root in roots)
        {
            if (Normalize(root) is not { } r) continue;
            if (dir.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;
            if (dir.Length > r.Length && dir.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                && (Array.IndexOf(Separators, dir[r.Length]) >= 0 || Array.IndexOf(Separators, r[^1]) >= 0))
                return true;
        }
        return false;
    }

    /// <summary>The folder's last name, e.g. "test-profile-1"; null when there is none.</summary>
    public static string? Leaf(string? dir)
    {
        var d = Unquote(dir)?.TrimEnd(Separators);
        if (string.IsNullOrEmpty(d)) return null;
        return d[(d.LastIndexOfAny(Separators) + 1)..];
    }

    /// <summary>
    /// Splits a command line into arguments the way Windows programs do for the common cases:
    /// whitespace separates, double quotes group and are dropped.
    /// </summary>
    internal static List<string> Arguments(string line)
    {
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) args.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(c); any = true; }
        }
        if (any) args.Add(current.ToString());
        return args;
    }

    /// <summary>Whether the argument is the switch, alone or with "=value".</summary>
    private static bool Is(string arg, string name) =>
        arg.StartsWith(name, StringComparison.OrdinalIgnoreCase)
        && (arg.Length == name.Length || arg[name.Length] == '=');

    private static string? Value(string arg) => arg.IndexOf('=') is var i and >= 0 ? arg[(i + 1)..] : null;

    private static string? Unquote(string? s)
    {
        var t = s?.Trim().Trim('"').Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    private static string FileName(string exe) => exe[(exe.LastIndexOfAny(Separators) + 1)..];
}
