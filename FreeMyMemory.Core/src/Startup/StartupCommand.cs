/*
 * Splits a startup command line into the program path and its argument text, then, for launcher
 * programs, digs the run file out of those arguments. Parse tries a quoted first token, then a
 * growing-to-shrinking search for an existing ".exe" prefix, then the first space. LauncherPayload
 * tokenizes the argument tail, prefers PowerShell's -File value, otherwise takes the first
 * path-like token, and trims a rundll32 entry point.
 */
using System.Text;
using System.Text.RegularExpressions;
using FreeMyMemory.Core.Paths;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Startup;

/// <summary>Splits Run-key command strings and unwraps "payload" launchers (rundll32,
/// powershell -File, cmd /c) to the actual file they run.</summary>
public static partial class StartupCommand
{
    /// <summary>Split a Run-key command into (executable path, raw argument tail).
    ///
    /// Order matters: quoted first token → the longest existing unquoted ".exe" prefix (which may
    /// contain spaces) wins over a shorter one → bare first token is the last resort. Returns
    /// (null, "") only for an empty command.</summary>
    public static (string? exe, string args) Parse(string? command, Func<string, bool>? exists = null)
    {
        // The check is injectable, so callers can test without touching the disk.
        exists ??= File.Exists;
        var cmd = command?.Trim();
        if (string.IsNullOrEmpty(cmd)) return (null, "");
        if (cmd[0] == '"')
        {
            var end = cmd.IndexOf('"', 1);
            // An unterminated quote makes the whole remainder the path, with no arguments.
            if (end < 0) return (cmd[1..], "");
            return (cmd[1..end], cmd[(end + 1)..].Trim());
        }
        var spaces = new List<int>();
        for (var i = 0; i < cmd.Length; i++) if (cmd[i] == ' ') spaces.Add(i);
        // The end index makes the whole string the first and longest candidate.
        spaces.Add(cmd.Length);
        // For "C:\Program Files\App\app.exe -min", the whole string is tried first, then
        // "C:\Program Files\App\app.exe", which ends in .exe; if it exists, the args are "-min".
        for (var i = spaces.Count - 1; i >= 0; i--)
        {
            var head = cmd[..spaces[i]];
            if (head.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && SafeExists(exists, Environment.ExpandEnvironmentVariables(head)))
                return (head, cmd[spaces[i]..].Trim());
        }
        // If no existing .exe prefix is found, "app.cmd /x" still yields ("app.cmd", "/x").
        var first = cmd.IndexOf(' ');
        return first >= 0 ? (cmd[..first], cmd[(first + 1)..].Trim()) : (cmd, "");
    }

    /// <summary>
    /// A throwing existence check counts as "missing", so one bad path cannot abort parsing.
    /// </summary>
    private static bool SafeExists(Func<string, bool> exists, string path)
    {
        try
        {
            return exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>For payload launchers, return the file they actually run. Null for a genuinely
    /// ambiguous launcher (e.g. "reg.exe add …") so the candidate resolver's weakest sources
    /// get their chance; otherwise the scan table would show the launcher's description and
    /// publisher, which is actively misleading.</summary>
    public static string? LauncherPayload(string? exePath, string args)
    {
        if (exePath is null || !Rater.IsLauncher(exePath)) return null;
        var launcher = PathNormalizer.FileName(exePath);
        var toks = Tokenize(args);
        string? payload = null;
        if (launcher.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
            || launcher.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The bound skips a trailing "-File" that has no value after it.
            for (var i = 0; i < toks.Count - 1; i++)
                if (toks[i].Equals("-File", StringComparison.OrdinalIgnoreCase)) { payload = toks[i + 1]; break; }
        }
        // Other launchers, or PowerShell without -File, fall back to the first token that looks
        // like a path.
        payload ??= toks.FirstOrDefault(LooksLikeFilePath);
        if (payload is null) return null;
        if (launcher.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "shell32.dll,Control_RunDLL" becomes "shell32.dll".
            var m = EntryPointSuffix().Match(payload);
            if (m.Success) payload = m.Groups[1].Value;
        }
        // An empty quoted value such as -File "" produces an empty token, which is reported as no
        // payload.
        return payload.Length == 0 ? null : payload;
    }

    /// <summary>rundll32's "DllName,EntryPoint": strips a trailing ",EntryPoint" that follows a
    /// file name with an extension.</summary>
    [GeneratedRegex(@"^(.*\.[A-Za-z0-9]+),[^,\\/]*$")]
    private static partial Regex EntryPointSuffix();

    /// <summary>A token that is a path or file name, not a switch/option; quotes are stripped
    /// first so `"C:\x.ps1"` is recognized.</summary>
    [GeneratedRegex(@"[\\/]|^[A-Za-z]:|%|\.[A-Za-z0-9]{1,5}(,|$)")]
    private static partial Regex PathLike();

    private static bool LooksLikeFilePath(string token)
    {
        // Leading '-' or '/' marks a switch, so "/c" is never mistaken for a path.
        if (token.Length == 0 || token[0] is '-' or '/') return false;
        return PathLike().IsMatch(token);
    }

    private static List<string> Tokenize(string args)
    {
        var toks = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        var hasCur = false;
        foreach (var c in args)
        {
            // Quotes only toggle grouping and are dropped, and they mark a token even if it stays
            // empty.
            if (c == '"') { inQuotes = !inQuotes; hasCur = true; }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasCur) { toks.Add(cur.ToString()); cur.Clear(); hasCur = false; }
            }
            else { cur.Append(c); hasCur = true; }
        }
        // This flushes the last token, because the input need not end in whitespace.
        if (hasCur) toks.Add(cur.ToString());
        return toks;
    }
}
