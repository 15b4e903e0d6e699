/*
 * Small shapes the process readers hand on: the switches worth noting on a browser start, what a
 * browser command line says about its process, and a TCP connection's state.
 */
namespace FreeMyMemory.Core.Processes;

/// <summary>Switches worth noting on a browser start; an ordinary start gives None.</summary>
[Flags]
public enum HiddenCopyFlags
{
    None = 0,
    Headless = 1 << 0,
    RemoteDebugging = 1 << 1,
    Automation = 1 << 2,
    TempProfile = 1 << 3,
}

/// <summary>
/// What one browser process's command line says: whether it is a browser root (no --type=), its
/// notable switches, its profile folder, whether its parent is unknown, and whether it opened a
/// debugging port or pipe.
/// </summary>
public sealed record BrowserLaunch(
    bool IsRoot,
    HiddenCopyFlags Flags,
    string? ProfileDir,
    bool ParentUnknown,
    bool HasPort);

/// <summary>A TCP connection's state, numbered as MIB_TCP_STATE; Other hides the rest.</summary>
public enum TcpState
{
    Other = 0,
    Listen = 2,
    SynSent = 3,
    SynReceived = 4,
    Established = 5,
    FinWait1 = 6,
    FinWait2 = 7,
    CloseWait = 8,
    Closing = 9,
    LastAck = 10,
    TimeWait = 11,
}
