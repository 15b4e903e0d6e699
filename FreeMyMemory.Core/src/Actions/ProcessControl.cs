/*
 * Closes and ends real processes. A process is opened by pid and accepted only when its start time
 * (GetProcessTimes) equals the identity's, so a recycled pid never matches. A polite close posts
 * WM_CLOSE to the process's visible top-level windows, and to the UWP frames that host it, as
 * WindowEnumerator reads them, and waits for it to exit; a terminate calls TerminateProcess.
 * Access denied, on opening or posting, reads as NeedsAdmin.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Interop.Kernel32;
using FreeMyMemory.Core.Interop.User32;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Actions;

/// <summary>The Windows process control behind the actions.</summary>
public sealed class ProcessControl : IProcessControl
{
    private const uint ProcessTerminate = 0x0001, ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000;
    private const uint WmClose = 0x0010, WaitObject0 = 0;
    private const int ErrorAccessDenied = 5, ErrorInvalidParameter = 87;

    /// <summary>How long a terminated process is given to be gone.</summary>
    private static readonly TimeSpan TerminateWait = TimeSpan.FromSeconds(2);

    /// <summary>Posts WM_CLOSE to the process's windows and waits up to <paramref name="wait"/> for it to exit.</summary>
    public ActionOutcome PostClose(ProcessIdentity id, TimeSpan wait)
    {
        DemoGuard.ThrowIfOn("close a process");
        using var h = Open(id, ProcessQueryLimitedInformation | Synchronize, out var failure);
        if (h is null) return failure;
        // A UWP app's window is a child of a frame host's frame, so the frame is what gets closed.
        var windows = WindowEnumerator.Enumerate()
            .Where(w => w.Visible && (w.Pid == id.Pid || (w.IsFrameHost && w.ChildPids.Contains(id.Pid))))
            .Select(w => w.Handle).ToList();
        if (windows.Count == 0) return ActionOutcome.Failed;
        var posted = windows.Count(w => User32Native.PostMessageW(w, WmClose, 0, 0));
        // Windows of an elevated program refuse messages from a program that isn't.
        if (posted == 0 && Marshal.GetLastPInvokeError() == ErrorAccessDenied) return ActionOutcome.NeedsAdmin;
        // Still running when the wait ends, e.g. a program asking whether to save.
        return Exited(h, wait) ? ActionOutcome.Done : ActionOutcome.StillRunning;
    }

    /// <summary>Ends the process now, discarding unsaved work.</summary>
    public ActionOutcome Terminate(ProcessIdentity id)
    {
        DemoGuard.ThrowIfOn("end a process");
        using var h = Open(id, ProcessTerminate | ProcessQueryLimitedInformation | Synchronize, out var failure);
        if (h is null) return failure;
        if (!Kernel32Native.TerminateProcess(h, 1))
        {
            var error = Marshal.GetLastPInvokeError();
            // A process that exited meanwhile refuses termination with access denied.
            if (Exited(h, TimeSpan.Zero)) return ActionOutcome.AlreadyGone;
            return error == ErrorAccessDenied ? ActionOutcome.NeedsAdmin : throw new Win32Exception(error);
        }
        return Exited(h, TerminateWait) ? ActionOutcome.Done : ActionOutcome.StillRunning;
    }

    /// <summary>True while the process with this pid and start time runs.</summary>
    public bool IsAlive(ProcessIdentity id)
    {
        using var h = Open(id, ProcessQueryLimitedInformation | Synchronize, out var failure);
        // One that can't be opened for lack of rights still runs; the action says so.
        return h is not null || failure == ActionOutcome.NeedsAdmin;
    }

    /// <summary>
    /// Opens the process when it is the one identified and still running; otherwise null with
    /// AlreadyGone, or NeedsAdmin when access was denied.
    /// </summary>
    private static ProcessHandle? Open(ProcessIdentity id, uint access, out ActionOutcome failure)
    {
        var h = Kernel32Native.OpenProcess(access, false, id.Pid);
        if (h.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            h.Dispose();
            failure = error switch
            {
                ErrorAccessDenied => ActionOutcome.NeedsAdmin,
                // No process has this pid.
                ErrorInvalidParameter => ActionOutcome.AlreadyGone,
                _ => throw new Win32Exception(error),
            };
            return null;
        }
        if (ProcessNative.StartTimeUtc(h) != id.StartTimeUtc
            || Exited(h, TimeSpan.Zero))
        {
            h.Dispose();
            failure = ActionOutcome.AlreadyGone;
            return null;
        }
        failure = ActionOutcome.Done;
        return h;
    }

    private static bool Exited(ProcessHandle h, TimeSpan wait) =>
        Kernel32Native.WaitForSingleObject(h, (uint)Math.Clamp(wait.TotalMilliseconds, 0, uint.MaxValue - 1)) == WaitObject0;
}
