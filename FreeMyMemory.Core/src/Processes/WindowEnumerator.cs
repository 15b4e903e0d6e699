/*
 * Counts each process's user-facing top-level windows. Enumerate reads every top-level window into
 * a WindowInfo (owner, visibility, title, DWM cloaking, virtual desktop, frame-host children);
 * Count then keeps the visible, unowned, titled windows that are not cloaked, or cloaked only
 * because they sit on another virtual desktop, and credits a UWP frame host's window to the app
 * inside it.
 */
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Interop.User32;

namespace FreeMyMemory.Core.Processes;

/// <summary>Which processes have windows the user can see and switch to.</summary>
public static class WindowEnumerator
{
    /// <summary>The class of the frame a UWP app's window sits in.</summary>
    private const string FrameHostClass = "ApplicationFrameWindow";

    /// <summary>Created on first use; null when the shell's manager is not available.</summary>
    private static readonly Lazy<IVirtualDesktopManager?> Desktops = new(() =>
    {
        try { return (IVirtualDesktopManager)new VirtualDesktopManager(); }
        catch (Exception) { return null; }
    });

    /// <summary>pid → number of user-facing top-level windows; pids without one are absent.</summary>
    public static IReadOnlyDictionary<int, int> VisibleWindowCounts() => Count(Enumerate());

    /// <summary>Every top-level window as the counting rules see it.</summary>
    internal static List<WindowInfo> Enumerate()
    {
        var windows = new List<WindowInfo>();
        User32Native.EnumWindowsProc callback = (hwnd, _) =>
        {
            User32Native.GetWindowThreadProcessId(hwnd, out var pid);
            var className = ClassName(hwnd);
            var cloak = User32Native.DwmGetWindowAttribute(hwnd, User32Native.DwmwaCloaked, out var c, sizeof(int)) == 0 ? c : 0;
            var isFrame = className == FrameHostClass;
            windows.Add(new WindowInfo(hwnd, pid,
                Visible: User32Native.IsWindowVisible(hwnd),
                HasOwner: User32Native.GetWindow(hwnd, User32Native.GwOwner) != 0,
                Cloaked: cloak != 0,
                HasTitle: User32Native.GetWindowTextLengthW(hwnd) > 0,
                IsFrameHost: isFrame,
                ChildPids: isFrame ? ChildPids(hwnd) : [],
                CloakFlags: cloak,
                OnVirtualDesktop: cloak != 0 && OnOtherDesktop(hwnd),
                ClassName: className));
            return true;
        };
        User32Native.EnumWindows(callback, 0);
        GC.KeepAlive(callback);
        return windows;
    }

    /// <summary>The counting rules over enumerated windows.</summary>
    internal static Dictionary<int, int> Count(IEnumerable<WindowInfo> windows)
    {
        var counts = new Dictionary<int, int>();
        foreach (var w in windows)
        {
            if (!w.Visible || w.HasOwner || !w.HasTitle || (w.Cloaked && !w.OnVirtualDesktop)) continue;
            // A frame host's window belongs to the app whose window it frames.
            var pid = w.IsFrameHost && w.ChildPids.FirstOrDefault(p => p != w.Pid) is var app and not 0 ? app : w.Pid;
            counts[pid] = counts.GetValueOrDefault(pid) + 1;
        }
        return counts;
    }

    private static string ClassName(nint hwnd)
    {
        var buffer = new char[256];
        var n = User32Native.GetClassNameW(hwnd, buffer, buffer.Length);
        return n > 0 ? new string(buffer, 0, n) : "";
    }

    private static List<int> ChildPids(nint hwnd)
    {
        var pids = new List<int>();
        User32Native.EnumWindowsProc callback = (child, _) =>
        {
            User32Native.GetWindowThreadProcessId(child, out var pid);
            if (!pids.Contains(pid)) pids.Add(pid);
            return true;
        };
        User32Native.EnumChildWindows(hwnd, callback, 0);
        GC.KeepAlive(callback);
        return pids;
    }

    /// <summary>Cloaked because it is on another virtual desktop: it has a desktop, not the current one.</summary>
    private static bool OnOtherDesktop(nint hwnd)
    {
        try
        {
            return Desktops.Value is { } m
                && m.GetWindowDesktopId(hwnd, out var desktop) == 0 && desktop != Guid.Empty
                && m.IsWindowOnCurrentVirtualDesktop(hwnd, out var current) == 0 && !current;
        }
        catch (COMException)
        {
            return false;
        }
    }
}
