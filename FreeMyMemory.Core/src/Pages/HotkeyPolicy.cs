/*
 * Decides from the settings, and from whether this instance owns the mutex, if the tray hotkey
 * gets registered. Both checks need the mutex owner in tray mode and differ only in whether the
 * sequence parses, so at most one of them is true. Both are false otherwise.
 */
using FreeMyMemory.Core.Settings;

namespace FreeMyMemory.Core.Pages;

/// <summary>What the app does about its own hotkey: whether it should register one, and
/// whether one is wanted but cannot be registered.</summary>
public static class HotkeyPolicy
{
    /// <summary>Whether the hotkey should be registered: only by the copy that owns the
    /// mutex, only in tray mode, and only for a sequence that parses.
    /// </summary>
    public static bool ShouldRegister(AppSettings settings, bool ownsMutex)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return ownsMutex && settings.TrayMode && HotkeyFormat.IsValid(settings.Hotkey);
    }

    /// <summary>Whether tray mode is on for the copy that owns the mutex but the hotkey
    /// sequence does not parse.</summary>
    public static bool IsWantedButInvalid(AppSettings settings, bool ownsMutex)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return ownsMutex && settings.TrayMode && !HotkeyFormat.IsValid(settings.Hotkey);
    }
}
