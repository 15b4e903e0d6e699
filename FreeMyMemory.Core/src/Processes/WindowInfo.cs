namespace FreeMyMemory.Core.Processes;

/// <summary>
/// One window as seen by user32/dwmapi. <see cref="Pid"/> is the owning process
/// from GetWindowThreadProcessId; <see cref="ChildPids"/> lists the processes that
/// own its child windows (empty when there are none).
/// </summary>
/// <param name="CloakFlags">Raw DWMWA_CLOAKED bits, or 0 when dwmapi was unavailable.</param>
/// <param name="ClassName">GetClassName result, or "" when it could not be read.</param>
public sealed record WindowInfo(nint Handle,
    int Pid,
    bool Visible,
    bool HasOwner,
    bool Cloaked,
    bool HasTitle,
    bool IsFrameHost,
    IReadOnlyList<int> ChildPids,
    int CloakFlags = 0,
    bool OnVirtualDesktop = false,
    string ClassName = "",
    string Title = "",
    bool ConsoleOwnerIsGui = false);
