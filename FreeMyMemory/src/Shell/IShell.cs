/*
 * What the view models may ask of the application shell: dialogs, the Free it now window and a
 * restart as administrator. App implements it.
 */
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Shell;

/// <summary>Dialogs and the elevated restart, for the view models.</summary>
public interface IShell
{
    /// <summary>Starts an elevated copy on <paramref name="page"/> (and Settings tab) and exits this one; false if cancelled or failed.</summary>
    Task<bool> RelaunchElevatedAsync(string page, string? tab = null);

    /// <summary>Asks a yes/no question; true for yes.</summary>
    bool Confirm(string message);

    /// <summary>Shows a message with one button.</summary>
    void Inform(string message);

    /// <summary>Shows the Free it now dialog for <paramref name="vm"/> and returns once it closes.</summary>
    void ShowFreeItNow(FreeItNowViewModel vm);
}
