/*
 * The global hotkey that shows and hides the window. A message-only window made on the UI thread
 * receives WM_HOTKEY, so Pressed is raised on that thread. Register parses the settings text with
 * HotkeyFormat and replaces any earlier registration. [Windows] RegisterHotKey/UnregisterHotKey.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using FreeMyMemory.Core.Pages;

namespace FreeMyMemory.Shell;

/// <summary>How registering the hotkey went.</summary>
public enum HotkeyState
{
    Registered,
    Conflict,
    Failed,
}

/// <summary>One global hotkey, registered for a message-only window.</summary>
public sealed class HotkeyService : IDisposable
{
    const int HotkeyId = 1;
    const int WmHotkey = 0x0312;
    const uint ModNoRepeat = 0x4000;
    const int ErrorHotkeyAlreadyRegistered = 1409;
    static readonly IntPtr HwndMessage = new(-3);

    HwndSource? _window;
    bool _registered;

    /// <summary>Creates the message window on the calling (UI) thread.</summary>
    public HotkeyService()
    {
        _window = new HwndSource(new HwndSourceParameters("FreeMyMemory.Hotkey")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        });
        _window.AddHook(OnMessage);
    }

    /// <summary>Raised on the UI thread when the hotkey is pressed.</summary>
    public event EventHandler? Pressed;

    /// <summary>The normalised text of the last parsed combination, or null.</summary>
    public string? Combination { get; private set; }

    /// <summary>Registers <paramref name="text"/> in place of any earlier hotkey.</summary>
    public HotkeyState Register(string text)
    {
        Unregister();
        if (_window is null || !HotkeyFormat.TryParse(text, out var hotkey) || hotkey is null)
            return HotkeyState.Failed;
        Combination = hotkey.ToString();
        if (NativeMethods.RegisterHotKey(_window.Handle, HotkeyId, (uint)hotkey.Modifiers | ModNoRepeat, (uint)hotkey.VirtualKey))
        {
            _registered = true;
            return HotkeyState.Registered;
        }
        var error = Marshal.GetLastWin32Error();
        AppLog.Warn($"RegisterHotKey({Combination}) failed with error {error}");
        return error == ErrorHotkeyAlreadyRegistered ? HotkeyState.Conflict : HotkeyState.Failed;
    }

    /// <summary>Removes the hotkey, if one is registered.</summary>
    public void Unregister()
    {
        Combination = null;
        if (!_registered || _window is null)
            return;
        _registered = false;
        NativeMethods.UnregisterHotKey(_window.Handle, HotkeyId);
    }

    IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            Pressed?.Invoke(this, EventArgs.Empty);
        }
        return IntPtr.Zero;
    }

    /// <summary>Unregisters and closes the message window; safe to repeat.</summary>
    public void Dispose()
    {
        Unregister();
        _window?.RemoveHook(OnMessage);
        _window?.Dispose();
        _window = null;
    }
}
