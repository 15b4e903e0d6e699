/*
 * Reads a shortcut (.lnk) file's target and arguments through the shell's ShellLink object
 * (IShellLinkW loaded through IPersistFile). The COM declarations also serve the code that writes
 * shortcuts.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace FreeMyMemory.Core.Startup;

/// <summary>Resolves a Startup-folder shortcut to what it starts.</summary>
public static class ShellLinkResolver
{
    private const int MaxPath = 32768, StgmRead = 0;

    /// <summary>The shortcut's target and arguments; null when it can't be read or points at no file.</summary>
    public static (string Target, string Args)? Resolve(string lnkPath)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(lnkPath, StgmRead);
            var shell = (IShellLinkW)link;
            var target = new StringBuilder(MaxPath);
            shell.GetPath(target, target.Capacity, 0, 0);
            if (target.Length == 0) return null;
            var args = new StringBuilder(MaxPath);
            shell.GetArguments(args, args.Capacity);
            return (target.ToString(), args.ToString());
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or InvalidCastException)
        {
            return null;
        }
        finally
        {
            if (link is not null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>The shell's ShellLink object.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink;

    /// <summary>IShellLinkW's vtable in its declared order, up to SetPath.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
