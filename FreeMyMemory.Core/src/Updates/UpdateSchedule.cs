/*
 * Fixes the daily re-check interval and decides whether a found release is newer than the one last
 * announced.
 */
namespace FreeMyMemory.Core.Updates;

/// <summary>
/// With 2.9.13 already notified, a found 2.9.14 notifies and 2.9.13 does not, and an empty found
/// version never notifies.
/// </summary>
public static class UpdateSchedule
{
    // Background re-check cadence while the app stays open.
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    // Only surface a release the user has not been notified about; an equal or
    // older version than the last notified one stays quiet.
    public static bool ShouldNotify(UpdateInfo? found, string? notifiedVersion)
        => found is { Version.Length: > 0 }
           && (string.IsNullOrWhiteSpace(notifiedVersion)
               || VersionComparer.Compare(found.Version, notifiedVersion) > 0);
}
