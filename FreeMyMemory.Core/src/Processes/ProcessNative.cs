/*
 * Opens processes and reads what the samplers need from them: the start time that makes a pid an
 * identity, the image path, ntdll information classes and the system's process list. A handle is
 * only handed out for the exact process instance asked for when OpenVerified is used.
 */
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Interop.Kernel32;
using FreeMyMemory.Core.Interop.NtDll;
using FreeMyMemory.Core.Model;
using Microsoft.Win32.SafeHandles;

namespace FreeMyMemory.Core.Processes;

/// <summary>A process handle from OpenProcess, closed exactly once.</summary>
internal sealed class ProcessHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public ProcessHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => Kernel32Native.CloseHandle(handle);
}

/// <summary>The process calls the samplers make, over kernel32 and ntdll.</summary>
internal static class ProcessNative
{
    /// <summary>SystemProcessInformation: the SYSTEM_PROCESS_INFORMATION chain.</summary>
    public const int SystemProcessInformation = 5;
    /// <summary>ProcessBreakOnTermination: nonzero for a critical process.</summary>
    public const int ProcessBreakOnTermination = 29;
    /// <summary>STATUS_INFO_LENGTH_MISMATCH: the buffer was too small.</summary>
    public const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>A FILETIME as UTC; null for zero, negative or out-of-range values.</summary>
    public static DateTime? ToUtc(long fileTime) =>
        fileTime > 0 && fileTime <= MaxFileTime ? DateTime.FromFileTimeUtc(fileTime) : null;

    /// <summary>
    /// Opens a process for limited queries, or with full query rights when
    /// <paramref name="queryInformation"/> is set; null with the Win32 error when it can't.
    /// </summary>
    public static ProcessHandle? Open(int pid, bool queryInformation, out int win32Error)
    {
        var access = Kernel32Native.ProcessQueryLimitedInformation
            | (queryInformation ? Kernel32Native.ProcessQueryInformation : 0);
        var h = Kernel32Native.OpenProcess(access, false, pid);
        win32Error = h.IsInvalid ? Marshal.GetLastWin32Error() : 0;
        if (!h.IsInvalid) return h;
        h.Dispose();
        return null;
    }

    /// <summary>Opens the process only when it is still the instance <paramref name="id"/> names.</summary>
    public static ProcessHandle? OpenVerified(ProcessIdentity id, bool queryInformation)
    {
        var h = Open(id.Pid, queryInformation, out _);
        if (h is null) return null;
        if (StartTimeUtc(h) == id.StartTimeUtc) return h;
        h.Dispose();
        return null;
    }

    /// <summary>When the process started, or null when its times can't be read.</summary>
    public static DateTime? StartTimeUtc(ProcessHandle h) =>
        Kernel32Native.GetProcessTimes(h, out var creation, out _, out _, out _) ? ToUtc(creation) : null;

    /// <summary>QueryFullProcessImageNameW; the last error is set on failure.</summary>
    public static bool QueryFullProcessImageNameW(ProcessHandle h, uint flags, char[] buffer, ref uint size) =>
        Kernel32Native.QueryFullProcessImageNameW(h, flags, buffer, ref size);

    /// <summary>NtQueryInformationProcess; returns the NTSTATUS.</summary>
    public static int NtQueryInformationProcess(ProcessHandle h, int infoClass, nint buffer, int length, out int returnLength) =>
        NtDllNative.NtQueryInformationProcess(h, infoClass, buffer, length, out returnLength);

    /// <summary>NtQuerySystemInformation; returns the NTSTATUS.</summary>
    public static int NtQuerySystemInformation(int infoClass, nint buffer, uint length, out uint returnLength) =>
        NtDllNative.NtQuerySystemInformation(infoClass, buffer, length, out returnLength);
}
