/*
 * Where a startup entry lives, and the seam that lists startup entries and switches them off or
 * on. Source names start the entry ids kept in undo records, so they are never renamed.
 */
namespace FreeMyMemory.Core.Startup;

/// <summary>Where a startup entry lives; the names start stored ids and never change.</summary>
public enum StartupSource
{
    RunKeyUser,
    RunKeyMachine,
    RunKeyMachine32,
    StartupFolderUser,
    StartupFolderCommon,
    PackagedApp,
    ScheduledTask,
}

/// <summary>Lists startup entries and switches them off or on.</summary>
public interface IStartupRepository
{
    /// <summary>Every startup entry, read fresh.</summary>
    IReadOnlyList<StartupEntry> List();

    /// <summary>Switches the entry on or off.</summary>
    void SetEnabled(StartupEntry entry, bool enabled);
}
