/*
 * Decides whether a row shows a file path: a real path, or nothing at all. Only a fully qualified
 * path without characters a path cannot hold is shown; the file menu entries follow it.
 */
namespace FreeMyMemory.Core.Pages;

/// <summary>Which paths a row shows and offers to open, copy or look up.</summary>
public static class FilePathRule
{
    /// <summary>The path when it is fully qualified and usable, else null.</summary>
    public static string? Shown(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
        && Path.IsPathFullyQualified(path)
            ? path
            : null;
}
