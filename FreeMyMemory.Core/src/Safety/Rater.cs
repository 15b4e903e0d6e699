/*
 * Turns the facts about one item into its rating. Critical processes and this program itself are
 * Locked. A catalog entry gives the rating, unless the file runs from outside the entry's folder:
 * then the entry is dropped, the item is Unknown and the mismatch is the row's warning. An item the
 * catalog doesn't know is Safe when it is a program with a window, Feature when Microsoft signed
 * it, Optional for the user's own startup entry and otherwise Unknown; a startup entry that runs
 * through a launcher (cmd, PowerShell, rundll32, ...) is rated by what it runs, or Unknown. A
 * process is rated no lower than the services it hosts, since stopping it stops them.
 */
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Paths;

namespace FreeMyMemory.Core.Safety;

/// <summary>Rates an item from its <see cref="RatingInput"/> and the catalog.</summary>
public sealed class Rater
{
    /// <summary>Programs that run some other file named in their arguments.</summary>
    private static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "powershell.exe", "pwsh.exe", "cmd.exe", "reg.exe",
    };

    /// <summary>How far a rating restricts, least first; Locked and undefined values restrict most.</summary>
    private static readonly Rating[] ByStrictness =
        [Rating.Safe, Rating.Optional, Rating.Feature, Rating.Unknown, Rating.Essential, Rating.Locked];

    private readonly Catalog _catalog;

    /// <summary>A rater over <paramref name="catalog"/>.</summary>
    public Rater(Catalog catalog) => _catalog = catalog;

    /// <summary>Whether the file is a launcher that runs another file named in its arguments.</summary>
    public static bool IsLauncher(string exePath) => Launchers.Contains(PathNormalizer.FileName(exePath));

    /// <summary>The item's rating, its catalog entry and, when its file is not where the entry says, why.</summary>
    public RatedItem Rate(RatingInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var launcher = input.Kind == ItemKind.Startup && IsLauncher(input.Path ?? "");
        var entry = input.Kind == ItemKind.Service ? _catalog.FindService(input.Name)
            : launcher ? null : _catalog.FindProcess(input.Name);
        var mismatch = entry is null ? null : Mismatch(entry, input.Path);
        // A file outside the entry's folder is not the program the entry describes.
        if (mismatch is not null) entry = null;
        var rating = input.IsCritical || input.IsSelf ? Rating.Locked
            : mismatch is not null ? Rating.Unknown
            : entry?.Rating ?? Unlisted(input, launcher);
        foreach (var service in input.HostedServices ?? [])
            rating = Stricter(rating, _catalog.FindService(service)?.Rating ?? Rating.Unknown);
        return new RatedItem(rating, entry, mismatch) { IsSelf = input.IsSelf };
    }

    private static Rating Unlisted(RatingInput i, bool launcher) =>
        launcher ? Rating.Unknown
        : i.Kind is ItemKind.Process or ItemKind.AppGroup && i.HasVisibleWindow ? Rating.Safe
        : i.IsMicrosoftSigned ? Rating.Feature
        : i.Kind == ItemKind.Startup && i.Scope == StartupScope.PerUser ? Rating.Optional
        : Rating.Unknown;

    private static Rating Stricter(Rating a, Rating b) => Rank(a) >= Rank(b) ? a : b;

    private static int Rank(Rating r) => Array.IndexOf(ByStrictness, r) is var i and >= 0 ? i : ByStrictness.Length;

    /// <summary>Null when the file lies in or below the entry's folder, or nothing can be compared.</summary>
    private static string? Mismatch(CatalogEntry entry, string? path)
    {
        if (entry.Pathless || string.IsNullOrWhiteSpace(entry.ExpectedDir) || string.IsNullOrWhiteSpace(path)) return null;
        var expected = PathNormalizer.Expand(entry.ExpectedDir);
        var folder = Parent(PathNormalizer.Expand(path));
        for (var dir = folder; dir.Length > 0; dir = Parent(dir))
            if (PathNormalizer.Same(dir, expected)) return null;
        return $"{entry.Name} normally runs from {expected}, but this one runs from {folder}.";
    }

    private static string Parent(string path) => path[..Math.Max(0, path.TrimEnd('\\', '/').LastIndexOfAny(['\\', '/']))];
}
