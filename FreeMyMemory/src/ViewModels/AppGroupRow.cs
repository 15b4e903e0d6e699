/*
 * Describes what a row in the program list is about. RowSubject gives each row a kind, key, name,
 * description, file path and rating, and its two records fill these in from either a whole process
 * group or one hidden browser copy. Group names come from the display-name helper for the root
 * process, which reads the file only when readFile is true. CleanPath turns raw process paths into
 * fully qualified paths, or null when that is not possible.
 */
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>What an <see cref="ItemRowViewModel"/> ends up showing it is about.</summary>
public abstract record RowSubject
{
    public abstract ItemKind Kind { get; }
    public abstract string Key { get; }

    /// <summary>The name shown when no catalog entry is known.</summary>
    public abstract string DefaultName { get; }
    public abstract string DefaultDescription { get; }

    public virtual string? FilePath => null;

    /// <summary>The file name of <see cref="FilePath"/>, when there is one.</summary>
    public virtual string? SearchName => FilePath is null ? null : Path.GetFileName(FilePath);

    /// <summary>A description shown as it is, never looked up.</summary>
    public virtual string? FixedDescription => null;

    public virtual string? ExeName => null;

    public abstract RatedItem Rate(ItemRater rater);

    /// <summary>The display name: the catalog's, else the default.</summary>
    public virtual string NameFor(CatalogEntry? entry, bool readFile) => entry?.Name is { Length: > 0 } n ? n : DefaultName;

    /// <summary>How a running program is named — the catalog, then its executable.</summary>
    internal static string ProcessName(CatalogEntry? entry, string? path, string exe, bool readFile)
        => readFile
            ? DisplayNames.Default.For(entry, path, exe)
            : DisplayNames.Default.Quick(entry, path, exe);

    /// <summary>
    /// A path worth handing to the shell: absolute, with native prefixes and
    /// environment variables resolved.
    /// </summary>
    internal static string? CleanPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Surrounding whitespace and quotes are stripped first, so a quoted path padded with
        // spaces becomes the bare path.
        var p = path.Trim().Trim('"');
        // Dropping the four-character native prefix turns \??\C:\x.exe into C:\x.exe.
        if (p.StartsWith(@"\??\", StringComparison.Ordinal)) p = p[4..];
        // The slice keeps the separator, so \SystemRoot\System32\a.exe becomes
        // %SystemRoot%\System32\a.exe, which the next line expands.
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = "%SystemRoot%" + p[11..];
        p = Environment.ExpandEnvironmentVariables(p);
        // Anything still relative after expansion, such as a bare executable name, yields null.
        return !Path.IsPathFullyQualified(p) ? null : p;
    }
}

/// <summary>A process group, named and rated by its root process.</summary>
public sealed record AppGroupSubject(AppGroup Group, bool IsBackground = false) : RowSubject
{
    public override ItemKind Kind => ItemKind.AppGroup;
    public override string Key => Group.Key;
    /// <summary>
    /// The default is the quick name with no catalog entry, built through the NameFor override
    /// below without reading the file.
    /// </summary>
    public override string DefaultName => NameFor(null, false);
    public override string? DefaultDescription => null;
    public override string? FilePath => CleanPath(Group.Root.Path);
    public override string? SearchName => base.SearchName ?? Group.Root.ExeName;
    public override string ExeName => Group.Root.ExeName;
    public override RatedItem Rate(ItemRater rater) => rater.Rate(Group);

    public override string NameFor(CatalogEntry? entry, bool readFile)
        => ProcessName(entry, Group.Root.Path, Group.Root.ExeName, readFile);
}

/// <summary>One hidden copy of a browser, shown as its own row.</summary>
public sealed record HiddenCopySubject(HiddenCopy Copy, bool IsBackground = false) : RowSubject
{
    public AppGroup Group => Copy.Group;
    /// <summary>
    /// Uses the same kind and key as its group, so a hidden copy row and its group row share one
    /// key.
    /// </summary>
    public override ItemKind Kind => ItemKind.AppGroup;
    public override string Key => Copy.Group.Key;
    public override string DefaultName => NameFor(null, false);
    /// <summary>
    /// The description comes from the fixed text built below rather than from a catalog lookup.
    /// </summary>
    public override string DefaultDescription => FixedDescription!;
    public override string? FilePath => CleanPath(Copy.Group.Root.Path);
    public override string? SearchName => base.SearchName ?? Copy.Group.Root.ExeName;

    /// <summary>Rated as its group, and marked closable when the copy can be closed.</summary>
    public override RatedItem Rate(ItemRater rater)
    {
        var rated = rater.Rate(Copy.Group);
        // Only a closable copy is passed through HiddenCopies.AsClosable; any other copy returns
        // the group's rating unchanged.
        return Copy.Closable ? HiddenCopies.AsClosable(rated) : rated;
    }

    /// <summary>
    /// Ignores both the catalog entry and readFile; the name is always built from the browser name.
    /// </summary>
    public override string NameFor(CatalogEntry? entry, bool readFile)
        => Text.F(Strings.Row_HiddenCopy_Name, Copy.BrowserName);

    /// <summary>The browser and the way in, followed by the profile folder when one is shown.</summary>
    public override string? FixedDescription
    {
        get
        {
            // HiddenCopyText.Line chooses the resource key and its arguments, and the text is
            // looked up and formatted here.
            var (key, args) = HiddenCopyText.Line(Copy);
            var line = Text.F(Text.Get(key) ?? "", args);
            // The profile folder is appended after a middle dot only when ProfileShown returns
            // one.
            return HiddenCopyText.ProfileShown(Copy) is { } profile
                ? line + " · " + Text.F(Strings.Row_HiddenCopy_ProfileFolder, profile)
                : line;
        }
    }
}
