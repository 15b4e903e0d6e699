/*
 * The "cleanup" mode an uninstaller runs: removes this copy's toast registration (never another
 * copy's) and reports each step to the console that started it. Refuses while another copy runs,
 * since that copy would register again. The exit code is non-zero on any failure.
 * [Windows] registry.
 */
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Resources;

namespace FreeMyMemory.Shell;

/// <summary>Removes what the program registered for its toasts.</summary>
public static class CleanupCommand
{
    /// <summary>Runs the cleanup and returns the exit code: 0 when nothing failed.</summary>
    public static int Run()
    {
        using var console = RestoreAllCommand.AttachParentConsole();
        // Zero wait: the mutex is tried once, so this completes without awaiting.
        using var instance = SingleInstance.AcquireAsync(TimeSpan.Zero).GetAwaiter().GetResult();
        if (!instance.OwnsMutex)
        {
            console?.WriteLine(Strings.Cleanup_StillRunning);
            return 1;
        }

        var exePath = Environment.ProcessPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "FreeMyMemory.exe");
        var (owner, result) = new ToastRegistration().RemoveIfThisCopy(exePath);
        if (owner == RegistrationOwner.AnotherCopy)
            console?.WriteLine(Strings.Cleanup_Kept);
        else if (result.Removed.Count == 0 && result.Failed.Count == 0)
            console?.WriteLine(Strings.Cleanup_Nothing);
        foreach (var path in result.Removed)
            console?.WriteLine($"{Strings.Cleanup_Removed} {path}");
        foreach (var (path, message) in result.Failed)
        {
            console?.WriteLine($"{Strings.Cleanup_Failed} {path} ({message})");
            AppLog.Warn($"Cleanup: {path}: {message}");
        }
        if (result.Failed.Count > 0)
            return 1;
        console?.WriteLine(Strings.Cleanup_Done);
        return 0;
    }
}
