/*
 * The ntdll declarations the process readers call: the system's process list and one process's
 * information classes.
 */
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Interop.NtDll;

/// <summary>The ntdll functions, as declared by Windows; both return an NTSTATUS.</summary>
internal static class NtDllNative
{
    /// <summary>ProcessCommandLineInformation: a UNICODE_STRING followed by the text.</summary>
    public const int ProcessCommandLineInformation = 60;

    [DllImport("ntdll.dll", ExactSpelling = true)]
    public static extern int NtQuerySystemInformation(int infoClass, nint buffer, uint length, out uint returnLength);

    [DllImport("ntdll.dll", ExactSpelling = true)]
    public static extern int NtQueryInformationProcess(SafeHandle process, int infoClass, nint buffer, int length, out int returnLength);
}
