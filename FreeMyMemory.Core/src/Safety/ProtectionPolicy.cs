/*
 * The one rating × protection level matrix. Each rating has a lowest level that may stop it now
 * and a lowest level that may keep it off; a null level means no level may. Safe items stop at
 * Novice, Optional ones at Basic, Feature, Essential and Unknown ones at Expert; Essential items
 * are never kept off and Locked ones are never touched. Everything but Safe is confirmed first.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Safety;

/// <summary>What each protection level allows for each rating; every action re-checks it at call time.</summary>
public static class ProtectionPolicy
{
    /// <summary>The lowest level that may stop an item of this rating now; null when none may.</summary>
    public static ProtectionLevel? MinLevelToStop(Rating r) => r switch
    {
        Rating.Safe => ProtectionLevel.Novice,
        Rating.Optional => ProtectionLevel.Basic,
        Rating.Feature or Rating.Essential or Rating.Unknown => ProtectionLevel.Expert,
        _ => null,
    };

    /// <summary>The lowest level that may keep an item of this rating off; null when none may.</summary>
    public static ProtectionLevel? MinLevelToKeepOff(Rating r) => r switch
    {
        Rating.Safe => ProtectionLevel.Novice,
        Rating.Optional => ProtectionLevel.Basic,
        Rating.Feature or Rating.Unknown => ProtectionLevel.Expert,
        _ => null,
    };

    /// <summary>Whether <paramref name="level"/> allows stopping an item of this rating now.</summary>
    public static bool CanStopNow(Rating r, ProtectionLevel level) => MinLevelToStop(r) is { } min && level >= min;

    /// <summary>Whether <paramref name="level"/> allows keeping an item of this rating off.</summary>
    public static bool CanKeepOff(Rating r, ProtectionLevel level) => MinLevelToKeepOff(r) is { } min && level >= min;

    /// <summary>Whether the user is asked before an item of this rating is stopped or kept off.</summary>
    public static bool NeedsConfirmation(Rating r) => r is not Rating.Safe;

    /// <summary>Whether keeping an item off first makes a restore point: services the system may miss.</summary>
    public static bool NeedsRestorePoint(Rating r, ItemKind kind) =>
        kind == ItemKind.Service && r is not (Rating.Safe or Rating.Optional);

    /// <summary>Whether a row asks before closing: by rating, and always for a console host, whose programs stop too.</summary>
    public static bool ConfirmBeforeStop(Rating r, string? exeName) => NeedsConfirmation(r) || ConsoleHosts.IsHost(exeName);
}
