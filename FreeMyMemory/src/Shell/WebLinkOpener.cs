/*
 * Opens a web address in the user's browser through the shell; a failure is reported as text
 * instead of thrown.
 */
using System.Diagnostics;
using FreeMyMemory.Resources;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Shell;

/// <summary>Opens links with the shell.</summary>
public static class WebLinkOpener
{
    /// <summary>Opens <paramref name="url"/>; nothing happens for a missing one, and a failure goes to <paramref name="showError"/>.</summary>
    public static void Open(string? url, Action<string> showError)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Opening a link failed: " + ex.Message);
            showError(Text.F(Strings.Message_OpenFailed, ex.Message));
        }
    }
}
