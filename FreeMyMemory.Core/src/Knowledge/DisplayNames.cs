/*
 * Picks readable names for running executables and packaged apps. For an executable, a catalog
 * name wins; otherwise its version description is used when it says more than the executable name,
 * and otherwise the name without ".exe". For a package, its declared display name is used,
 * resolved through the Windows indirect-string loader when it is an "@" or "ms-resource:"
 * reference, and otherwise the key's text before the first underscore. Descriptions are cached per
 * expanded full path and package names per key, in concurrent dictionaries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Knowledge;

public sealed class DisplayNames
{
    private const string Prefix = "ms-resource:";

    private readonly Func<string, string?> _readDescription;
    private readonly Func<string, string?> _loadIndirect;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string source, [Out] char[] outBuf, int cchOutBuf, nint reserved);
    private readonly ConcurrentDictionary<string, string?> _descriptions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _packages = new(StringComparer.OrdinalIgnoreCase);

    public DisplayNames(Func<string, string?> readDescription, Func<string, string?>? loadIndirect = null)
    {
        ArgumentNullException.ThrowIfNull(readDescription);
        _readDescription = readDescription;
        _loadIndirect = loadIndirect ?? LoadIndirectString;
    }

    /// <summary>
    /// Whitespace keys come back unchanged, with null returned as "". A throwing lookup yields the
    /// fallback without caching it, so the next call asks again. When two threads race, GetOrAdd
    /// returns whichever result was stored first.
    /// </summary>
    public string ForPackage(string packageKey, Func<string, PackageDisplayName?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        if (string.IsNullOrWhiteSpace(packageKey)) return packageKey ?? "";
        if (_packages.TryGetValue(packageKey, out var cached)) return cached;

        PackageDisplayName? found;
        try { found = lookup(packageKey); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return PackageFallback(packageKey); }

        var resolved = ResolvePackage(packageKey, found);
        return _packages.GetOrAdd(packageKey, resolved);
    }

    /// <summary>
    /// A blank declared name falls back, and a plain one is returned as is. An indirect reference
    /// that the loader rejects, throws on or resolves to blank also falls back.
    /// </summary>
    private string ResolvePackage(string packageKey, PackageDisplayName? found)
    {
        if (found is { } info)
        {
            var declared = info.DisplayName?.Trim();
            if (!string.IsNullOrEmpty(declared))
            {
                var indirect = IndirectSource(info.FullName, declared);
                if (indirect is null) return declared;

                try
                {
                    var resolved = _loadIndirect(indirect)?.Trim();
                    if (!string.IsNullOrEmpty(resolved)) return resolved;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }

        return PackageFallback(packageKey);
    }

    public static string PackageFallback(string packageKey)
    {
        var key = (packageKey ?? "").Trim();
        var cut = key.IndexOf('_');
        return cut > 0 ? key[..cut] : key;
    }

    public static string? IndirectSource(string? fullName, string displayName)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        if (displayName.StartsWith('@')) return displayName;
        if (!displayName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        if (string.IsNullOrWhiteSpace(fullName)) return null;

        var rest = displayName[Prefix.Length..];
        var name = PackageFallback(fullName);
        var path = rest.StartsWith("//", StringComparison.Ordinal) ? displayName
            : rest.StartsWith('/') ? $"{Prefix}//{name}{rest}"
            : $"{Prefix}//{name}/Resources/{rest}";
        return $"@{{{fullName}?{path}}}";
    }

    public static string Choose(string? catalogName, string? fileDescription, string exeName)
    {
        if (!string.IsNullOrWhiteSpace(catalogName)) return catalogName.Trim();

        var stem = Stem(exeName);
        var file = fileDescription?.Trim();
        // Example: for "tool.exe", a description of "Tool" or "tool.exe" adds nothing, so "tool"
        // is returned.
        if (!string.IsNullOrEmpty(file)
            && !string.Equals(file, stem, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(file, stem + ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return file;
        }

        return stem;
    }

    public string For(CatalogEntry? entry, string? path, string exeName)
    {
        var catalog = entry?.Name;
        if (!string.IsNullOrWhiteSpace(catalog)) return Choose(catalog, fileDescription: null, exeName);
        return Choose(null, Description(path), exeName);
    }

    /// <summary>
    /// Never reads the file: it uses only an already cached description, so an unseen path falls
    /// through to the executable stem.
    /// </summary>
    public string Quick(CatalogEntry? entry, string? path, string exeName)
    {
        var catalog = entry?.Name;
        if (!string.IsNullOrWhiteSpace(catalog)) return Choose(catalog, fileDescription: null, exeName);
        var key = Normalize(path);
        string? file = key is not null && _descriptions.TryGetValue(key, out var d) ? d : null;
        return Choose(null, file, exeName);
    }

    private string? Description(string? path)
    {
        var key = Normalize(path);
        if (key is null) return null;
        // The reader is passed as state to the static lambda. Any failure is stored as null, so a
        // file that could not be read is not read again.
        return _descriptions.GetOrAdd(key, static (p, read) =>
        {
            try { return read(p); } catch (Exception) { return null; }
        }, _readDescription);
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Strips surrounding whitespace and quotes and expands variables such as %SystemRoot%. A
        // relative result gives null, so it is neither read nor cached.
        var full = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        return Path.IsPathFullyQualified(full) ? full : null;
    }

    private static string Stem(string exeName)
    {
        var name = (exeName ?? "").Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.Length > 4
            ? name[..^4] : name;
    }

    private static string? LoadIndirectString(string source)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // A nonzero HRESULT means failure. The text ends at the first NUL, or fills the whole
        // 1024-char buffer if there is none.
        var buffer = new char[1024];
        var hr = SHLoadIndirectString(source, buffer, buffer.Length, nint.Zero);
        if (hr != 0) return null;
        int nul = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, nul < 0 ? buffer.Length : nul);
    }

    private static string? ReadFileDescription(string path)
    {
        if (!File.Exists(path)) return null;
        return FileVersionInfo.GetVersionInfo(path).FileDescription;
    }

    public static DisplayNames Default { get; } = new(ReadFileDescription);
}

public readonly record struct PackageDisplayName(string FullName, string DisplayName);
