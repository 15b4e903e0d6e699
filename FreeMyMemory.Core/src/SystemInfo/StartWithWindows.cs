/*
 * The start-with-Windows entry: a shortcut in the user's Startup folder that starts this copy in
 * the tray. It is written and read through the shell's IShellLinkW, so a shortcut that starts
 * another copy of the program can be told apart and repointed.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Startup;
using static FreeMyMemory.Core.Startup.ShellLinkResolver;

namespace FreeMyMemory.Core.SystemInfo;

/// <summary>The Startup-folder shortcut for one copy of the program.</summary>
public sealed class StartWithWindows : IStartWithWindows
{
    private readonly string _exePath;
    private readonly string _shortcut;

    /// <summary>The entry for the copy at <paramref name="exePath"/>.</summary>
    public StartWithWindows(string exePath)
    {
        _exePath = exePath;
        _shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "FreeMyMemory.lnk");
    }

    /// <inheritdoc/>
    public bool IsEnabled() => File.Exists(_shortcut);

    /// <inheritdoc/>
    public void Enable() => Write(_exePath);

    /// <inheritdoc/>
    public void Disable()
    {
        DemoGuard.ThrowIfOn("remove the start-with-Windows entry");
        File.Delete(_shortcut);
    }

    /// <inheritdoc/>
    public bool PointsElsewhere() =>
        Target() is { } target
        && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(_exePath), StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public string? UpdatePath()
    {
        string? previous = Target();
        Write(_exePath);
        return previous;
    }

    /// <inheritdoc/>
    public void RestorePath(string? previous)
    {
        if (previous is not null) Write(previous);
    }

    /// <summary>The program the shortcut starts, or null when there is no shortcut, it can't be read or it names no file.</summary>
    private string? Target() => File.Exists(_shortcut) ? ShellLinkResolver.Resolve(_shortcut)?.Target : null;

    /// <summary>Writes the shortcut so that it starts <paramref name="exePath"/> in the tray.</summary>
    private void Write(string exePath)
    {
        DemoGuard.ThrowIfOn("write the start-with-Windows entry");
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(exePath);
            link.SetArguments(CommandLine.Tray);
            link.SetWorkingDirectory(Path.GetDirectoryName(exePath) ?? "");
            Directory.CreateDirectory(Path.GetDirectoryName(_shortcut)!);
            ((IPersistFile)link).Save(_shortcut, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }
}
