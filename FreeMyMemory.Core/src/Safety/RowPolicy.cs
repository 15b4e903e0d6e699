/*
 * Turns an item's rating and the chosen protection level into the badge and the stop or keep-off
 * permissions for its row. Badge picks text and tone from the rating, and the self badge overrides
 * everything for the tool's own item. Permissions asks ProtectionPolicy about each action, and Why
 * explains each blocked one.
 */
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Safety;

public sealed record RatingInput(
    ItemKind Kind,
    string Name,
    string Path,
    bool HasVisibleWindow,
    bool IsCritical,
    bool IsSelf,
    bool IsMicrosoftSigned,
    StartupScope? Scope = null,
    IReadOnlyList<string>? HostedServices = null);

public sealed record RatedItem(Rating Rating, CatalogEntry? Entry, string? MismatchReason)
{
    public bool IsSelf { get; init; }
}

public sealed record BadgeSpec(string TextKey, BadgeTone Tone, bool Dimmed);

public sealed record RowPermissions(
    bool CanStopNow,
    bool CanKeepOff,
    BlockReason Reason,
    ProtectionLevel? NeededLevel,
    BlockReason KeepOffReason,
    ProtectionLevel? KeepOffNeededLevel,
    bool Dimmed);

public static class RowPolicy
{
    public static readonly BadgeSpec SelfBadge = new("Badge_Self", BadgeTone.Info, Dimmed: true);

    /// <summary>
    /// Locked and any undefined value fall to the last arm, the only rating badge that is dimmed.
    /// </summary>
    public static BadgeSpec Badge(Rating r) => r switch
    {
        Rating.Safe => new BadgeSpec("Badge_Safe", BadgeTone.Accent, false),
        Rating.Optional => new BadgeSpec("Badge_Optional", BadgeTone.Warn, false),
        Rating.Feature => new BadgeSpec("Badge_Feature", BadgeTone.Warn, false),
        Rating.Essential => new BadgeSpec("Badge_Essential", BadgeTone.Danger, false),
        Rating.Unknown => new BadgeSpec("Badge_Unknown", BadgeTone.Info, false),
        _ => new BadgeSpec("Badge_Locked", BadgeTone.Danger, Dimmed: true),
    };

    public static BadgeSpec Badge(RatedItem rated, ItemKind kind)
    {
        ArgumentNullException.ThrowIfNull(rated);
        // The self check comes before the rating, so the tool's own item always shows the self
        // badge.
        return rated.IsSelf ? SelfBadge : Badge(rated.Rating, kind);
    }

    public static BadgeSpec Badge(Rating r, ItemKind kind)
    {
        BadgeSpec specific = Badge(r);
        // Only the text key changes. A Safe startup entry gets Badge_Safe_Startup, while an
        // Essential one keeps Badge_Essential.
        return kind == ItemKind.Startup ? specific with
        {
            TextKey = r switch
            {
                Rating.Safe => "Badge_Safe_Startup",
                Rating.Optional => "Badge_Optional_Startup",
                _ => specific.TextKey,
            },
        }
        : specific;
    }

    public static RowPermissions Permissions(Rating r, ProtectionLevel level, ItemKind kind)
    {
        // Values outside the enum are treated as Locked, the most restrictive case.
        if (!Enum.IsDefined(r))
            r = Rating.Locked;
        bool isStartup = kind == ItemKind.Startup;
        bool canBeKeptOff = kind is ItemKind.Service or ItemKind.Startup;
        // Startup entries can never be stopped now, only kept off, and keep-off applies only to
        // services and startup entries.
        bool canStop = !isStartup && ProtectionPolicy.CanStopNow(r, level);
        bool canKeepOff = canBeKeptOff && ProtectionPolicy.CanKeepOff(r, level);
        BlockReason stopReason = BlockReason.None;
        ProtectionLevel? stopNeeded = null;
        if (isStartup is false && canStop is false)
            (stopReason, stopNeeded) = Why(r, ProtectionPolicy.MinLevelToStop(r), false);
        BlockReason offReason = BlockReason.None;
        ProtectionLevel? offNeeded = null;
        if (canBeKeptOff && canKeepOff is false)
            (offReason, offNeeded) = Why(r, ProtectionPolicy.MinLevelToKeepOff(r), true);
        BlockReason reason;
        ProtectionLevel? neededLevel;
        // The row's main reason follows its main action: keep-off for startup entries, stop for
        // everything else.
        if (isStartup)
        {
            reason = offReason;
            neededLevel = offNeeded;
        }
        else
        {
            reason = stopReason;
            neededLevel = stopNeeded;
        }
        // A service that can stop but cannot be kept off stays undimmed, because only the main
        // reason counts here.
        return new RowPermissions(canStop, canKeepOff, reason, neededLevel, offReason, offNeeded, Dimmed: r == Rating.Locked || reason != BlockReason.None);
    }

    private static readonly (BlockReason, ProtectionLevel?) None = (BlockReason.None, null);

    /// <summary>
    /// A null minimum means no level allows the action; otherwise the caller gets the level that
    /// would unblock it.
    /// </summary>
    private static (BlockReason, ProtectionLevel?) Why(Rating r, ProtectionLevel? min, bool keepOff)
    {
        if (r == Rating.Locked)
            return (BlockReason.WindowsNeedsIt, null);
        if (min is null)
            return (keepOff ? BlockReason.NeverKeepOff : BlockReason.CannotStop, null);
        return (BlockReason.NeedsLevel, min);
    }
}
