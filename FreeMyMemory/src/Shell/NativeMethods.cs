/*
 * The Windows calls the shell services make: COM security and the process's AppUserModelID at
 * start, the global hotkey, the dark title bar, the parent console and the toast activator's
 * class object. Results are HRESULTs or Win32 booleans, as the APIs give them.
 */
using System.Runtime.InteropServices;

namespace FreeMyMemory.Shell;

/// <summary>P/Invoke declarations and the two start-up calls App makes.</summary>
public static class NativeMethods
{
    const int RpcETooLate = unchecked((int)0x80010119);
    const uint RpcCAuthnLevelPktPrivacy = 6;
    const uint RpcCImpLevelImpersonate = 3;
    const uint EoacNone = 0;

    /// <summary>Sets the process's COM security once, before any COM call marshals; returns the HRESULT.</summary>
    public static int InitializeComSecurity() =>
        CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RpcCAuthnLevelPktPrivacy,
                             RpcCImpLevelImpersonate, IntPtr.Zero, EoacNone, IntPtr.Zero);

    /// <summary>True when <paramref name="hr"/> says COM security was already set (RPC_E_TOO_LATE).</summary>
    public static bool IsTooLate(int hr) => hr == RpcETooLate;

    /// <summary>Gives the process the AppUserModelID its toasts and taskbar button go by; returns the HRESULT.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("ole32.dll", ExactSpelling = true)]
    static extern int CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
        uint dwAuthnLevel, uint dwImpLevel, IntPtr pAuthList, uint dwCapabilities, IntPtr pReserved3);

    [DllImport("ole32.dll", ExactSpelling = true)]
    internal static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
        uint dwClsContext, uint flags, out uint lpdwRegister);

    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AttachConsole(int processId);
}
