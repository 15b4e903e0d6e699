/*
 * Pure path text helpers with Windows rules, whatever system runs them: both slashes separate,
 * case does not matter, surrounding quotes and environment variables are resolved, and "." and
 * ".." segments fold away before two paths are compared.
 */
namespace FreeMyMemory.Core.Paths;

/// <summary>Windows path text, read the way Windows reads it.</summary>
public static class PathNormalizer
{
    private static readonly char[] Separators = ['\\', '/'];

    /// <summary>The last segment of a path: "C:\Windows\notepad.exe" gives "notepad.exe".</summary>
    public static string FileName(string path)
    {
        var p = Unquote(path);
        return p[(p.LastIndexOfAny(Separators) + 1)..];
    }

    /// <summary>The path with its surrounding quotes stripped and %VARIABLES% expanded.</summary>
    public static string Expand(string path) => Environment.ExpandEnvironmentVariables(Unquote(path));

    /// <summary>Whether two paths name the same file once expanded and normalised.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static string Unquote(string path) => (path ?? "").Trim().Trim('"').Trim();

    /// <summary>Backslashes only, no empty, "." or ".." segments, no trailing separator.</summary>
    private static string Normalize(string path)
    {
        var p = Expand(path);
        // A UNC path keeps its leading pair of backslashes.
        var unc = p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith("//", StringComparison.Ordinal);
        var parts = new List<string>();
        foreach (var seg in p.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".") continue;
            if (seg == ".." && parts.Count > 0) { parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(seg);
        }
        return (unc ? @"\\" : "") + string.Join('\\', parts);
    }
}
