/*
 * Applies the colour theme: swaps the Dark or Light dictionary in the application's merged
 * dictionaries and sets every open window's title bar to match. In System mode it follows the
 * Windows app theme (AppsUseLightTheme) live until Shutdown. [Windows] registry, SystemEvents,
 * DwmSetWindowAttribute(DWMWA_USE_IMMERSIVE_DARK_MODE).
 */
using System.Windows;
using System.Windows.Interop;
using ThemeMode = FreeMyMemory.Core.Model.ThemeMode;
using FreeMyMemory.Shell;
using Microsoft.Win32;

namespace FreeMyMemory.Themes;

/// <summary>The dark theme's resources (Themes/Dark.xaml).</summary>
public partial class Dark : ResourceDictionary
{
    /// <summary>Loads the dictionary's markup.</summary>
    public Dark() => InitializeComponent();
}

/// <summary>The light theme's resources (Themes/Light.xaml).</summary>
public partial class Light : ResourceDictionary
{
    /// <summary>Loads the dictionary's markup.</summary>
    public Light() => InitializeComponent();
}

/// <summary>Switches between the dark and light theme, or follows Windows.</summary>
public static class ThemeManager
{
    const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const int DwmwaUseImmersiveDarkMode = 20;

    static ThemeMode _mode = ThemeMode.Dark;
    static bool _isDark = true;
    static bool _following;

    /// <summary>Applies <paramref name="mode"/> now; System keeps following Windows until another mode or Shutdown.</summary>
    public static void Apply(ThemeMode mode)
    {
        _mode = mode;
        Follow(mode == ThemeMode.System);
        Swap(mode switch
        {
            ThemeMode.Light => false,
            ThemeMode.System => SystemUsesDark(),
            _ => true,
        });
    }

    /// <summary>Gives <paramref name="window"/>'s title bar the current theme; needs its handle (SourceInitialized).</summary>
    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        var dark = _isDark ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    /// <summary>Stops following the Windows theme.</summary>
    public static void Shutdown() => Follow(false);

    static void Follow(bool on)
    {
        if (on == _following)
            return;
        _following = on;
        if (on)
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        else
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // The app theme setting arrives as a General change, on the system events thread.
        if (e.Category != UserPreferenceCategory.General)
            return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_mode == ThemeMode.System)
                Swap(SystemUsesDark());
        });
    }

    static bool SystemUsesDark() => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int light && light == 0;

    static void Swap(bool dark)
    {
        if (Application.Current is not { } app)
            return;
        _isDark = dark;
        var merged = app.Resources.MergedDictionaries;
        var current = merged.FirstOrDefault(d => d is Dark or Light);
        if (current is null || current is Dark != dark)
        {
            ResourceDictionary next = dark ? new Dark() : new Light();
            if (current is null)
                merged.Add(next);
            else
                merged[merged.IndexOf(current)] = next;
        }
        foreach (Window window in app.Windows)
            ApplyTitleBar(window);
    }
}
