/*
 * Reads one process's command line straight from the process, uncached: opens exactly that
 * instance (pid and start time) and asks ntdll for ProcessCommandLineInformation, a UNICODE_STRING
 * followed by its text.
 */
using System.Runtime.InteropServices;
using FreeMyMemory.Core.Interop.NtDll;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Processes;

/// <summary>A process's command line, read now.</summary>
public static class ProcessCommandLineReader
{
    /// <summary>That exact process's command line; null when it is gone or can't be read.</summary>
    public static string? ReadFresh(ProcessIdentity id)
    {
        using var h = ProcessNative.OpenVerified(id, false);
        if (h is null) return null;
        // The first call reports the size the answer needs.
        ProcessNative.NtQueryInformationProcess(h, NtDllNative.ProcessCommandLineInformation, 0, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (ProcessNative.NtQueryInformationProcess(h, NtDllNative.ProcessCommandLineInformation, buffer, needed, out _) < 0)
                return null;
            // UNICODE_STRING: Length in bytes (ushort), MaximumLength, then the text pointer at
            // pointer alignment.
            var length = (ushort)Marshal.ReadInt16(buffer);
            var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return text == 0 ? "" : Marshal.PtrToStringUni(text, length / 2);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
