/*
 * The start-with-Windows entry: a shortcut in the user's Startup folder that starts this copy in
 * the tray. It is written and read through the shell's IShellLinkW, so a shortcut that starts
 * another copy of the program can be told apart and repointed.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using FreeMyMemory.Core.Demo;

namespace FreeMyMemory.Core.SystemInfo;

/// <summary>The Startup-folder shortcut for one copy of the program.</summary>
public sealed class StartWithWindows : IStartWithWindows
{
    private const int MaxPath = 32768;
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

    /// <summary>The program the shortcut starts, or null when there is no shortcut or it names no file.</summary>
    private string? Target()
    {
        if (!File.Exists(_shortcut)) return null;
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((IPersistFile)link).Load(_shortcut, 0);
            var path = new StringBuilder(MaxPath);
            link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            // GetPath answers S_FALSE with an empty buffer for a shortcut to no file-system path.
            return path.Length > 0 ? path.ToString() : null;
        }
        finally { Marshal.ReleaseComObject(link); }
    }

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

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
