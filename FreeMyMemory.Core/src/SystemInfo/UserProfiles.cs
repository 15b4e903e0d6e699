/*
 * Finds another account's profile folders from the machine's list of profiles, so an elevated
 * copy can read that account's files.
 */
using Microsoft.Win32;

namespace FreeMyMemory.Core.SystemInfo;

/// <summary>Other accounts' profile folders.</summary>
public static class UserProfiles
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";

    /// <summary>The LocalAppData folder of the account with <paramref name="sid"/>, or null when it has no profile.</summary>
    public static string? LocalAppDataFor(string sid)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ProfileList + sid);
        return key?.GetValue("ProfileImagePath") is string { Length: > 0 } profile
            ? Path.Combine(profile, "AppData", "Local")
            : null;
    }
}
