/*
 * Answers who this process runs as: whether it is elevated, its account's SID, and the account
 * that owns the desktop shell when that differs (an administrator elevating over a user's
 * shoulder). Also starts an elevated copy of this program through the UAC prompt.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using FreeMyMemory.Core.Interop.Kernel32;
using FreeMyMemory.Core.Interop.User32;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.SystemInfo;

/// <summary>The process's elevation and accounts, and the elevated relaunch.</summary>
public static class Elevation
{
    private const uint TokenQuery = 0x0008;
    private const uint TokenDuplicate = 0x0002;
    private const uint SeeMaskNoCloseProcess = 0x00000040;
    private const int SwShowNormal = 1;

    /// <summary>True when this process runs elevated as an administrator; read fresh on every call.</summary>
    public static bool IsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>The SID of the account this process runs as.</summary>
    public static string? CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    }

    /// <summary>True when this process is elevated under another account than the one that owns the desktop.</summary>
    public static bool IsOverTheShoulder =>
        IsAdmin && ShellUserSid() is { } shell
                && !string.Equals(shell, CurrentUserSid(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The SID of the account running the desktop shell, or null when there is no shell or its token can't be read.</summary>
    public static string? ShellUserSid()
    {
        IntPtr shell = GetShellWindow();
        if (shell == IntPtr.Zero || User32Native.GetWindowThreadProcessId(shell, out int pid) == 0 || pid == 0) return null;
        using var process = ProcessNative.Open(pid, queryInformation: false, out _);
        if (process is null || !OpenProcessToken(process, TokenQuery | TokenDuplicate, out IntPtr token)) return null;
        try
        {
            using var identity = new WindowsIdentity(token);
            return identity.User?.Value;
        }
        finally { Kernel32Native.CloseHandle(token); }
    }

    /// <summary>
    /// Starts this program again elevated with <paramref name="args"/> through the UAC prompt.
    /// False when the prompt was cancelled or the start failed; <paramref name="launched"/> runs
    /// once the elevated copy has started.
    /// </summary>
    public static bool TryRelaunchElevated(string args, Action launched)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        var info = new ShellExecuteInfo
        {
            cbSize = Marshal.SizeOf<ShellExecuteInfo>(),
            fMask = SeeMaskNoCloseProcess,
            lpVerb = "runas",
            lpFile = exe,
            lpParameters = args,
            lpDirectory = Path.GetDirectoryName(exe),
            nShow = SwShowNormal,
        };
        if (!ShellExecuteExW(ref info)) return false;
        if (info.hProcess != IntPtr.Zero) Kernel32Native.CloseHandle(info.hProcess);
        launched();
        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellExecuteInfo
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIconOrMonitor;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref ShellExecuteInfo info);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetShellWindow();

    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool OpenProcessToken(SafeHandle process, uint access, out IntPtr token);
}
