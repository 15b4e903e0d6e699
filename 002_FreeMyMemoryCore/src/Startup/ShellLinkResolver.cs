/*
 * Reads a shortcut (.lnk) file's target and arguments through the shell's ShellLink object
 * (IShellLinkW loaded through IPersistFile).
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

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>The leading part of IShellLinkW's vtable, in its declared order, up to GetArguments.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
    }
}
