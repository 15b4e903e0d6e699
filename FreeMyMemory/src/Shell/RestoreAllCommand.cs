/*
 * The headless "restore all" mode: turns back on everything the program turned off, for this
 * account or the one named by --for-sid, and prints one line per item to the console that started
 * it. The exit code is non-zero if any item failed. [Windows] AttachConsole(ATTACH_PARENT_PROCESS).
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Resources;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Shell;

/// <summary>Restores every turned-off item without a window.</summary>
public static class RestoreAllCommand
{
    const int AttachParentProcess = -1;

    /// <summary>Runs the restore and returns the exit code: 0 when every item came back on.</summary>
    public static async Task<int> RunAsync(CliOptions options)
    {
        using var console = AttachParentConsole();
        // The store and actions are composed exactly as for the window, honouring ForSid.
        using var host = AppHost.Create(options);
        var (names, results) = await host.Actions.RestoreAllNamedAsync();
        var lines = TurnedOffPage.RestoreLines(names, results);
        if (lines.Count == 0)
            console?.WriteLine(Strings.TurnedOff_RestoreNothing);
        foreach (var line in lines)
            console?.WriteLine(TurnedOffPage.Compose(line, key => Text.Get(key) ?? key));
        var failed = results.Count(r => r.Outcome is not (ActionOutcome.Done or ActionOutcome.AlreadyGone));
        if (failed > 0)
            AppLog.Warn($"Restore all: {failed} of {results.Count} items failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>A writer on the console of the process that started this one, or null when there is none.</summary>
    public static TextWriter? AttachParentConsole() =>
        NativeMethods.AttachConsole(AttachParentProcess)
            ? new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }
            : null;
}
