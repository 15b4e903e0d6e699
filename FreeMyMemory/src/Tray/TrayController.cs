/*
 * The notification-area icon and its menu (Open, Free it now, Settings, Exit), and hiding the
 * main window to it. Hidden, the window drops its visual tree and gets no snapshots, so showing
 * it again hands it the newest snapshot first. Only the copy that owns the single instance shows
 * an icon. [Windows] Shell_NotifyIcon through WinForms NotifyIcon.
 */
using System.Windows;
using FreeMyMemory.Core.Notifications;
using FreeMyMemory.Resources;
using FreeMyMemory.ViewModels;
using Forms = System.Windows.Forms;

namespace FreeMyMemory.Tray;

/// <summary>The tray icon, its menu, and hide/show of the main window.</summary>
public sealed class TrayController : IDisposable
{
    static readonly Uri IconUri = new("pack://application:,,,/src/Resources/FreeMyMemory.ico");

    readonly MainWindow _window;
    readonly MainViewModel _vm;
    readonly AppHost _host;
    readonly Action _exit;
    readonly Action _pushLatestSnapshot;
    Forms.NotifyIcon? _icon;
    Forms.ContextMenuStrip? _menu;

    /// <summary>Wires the tray to the window and view model; nothing shows until Apply.</summary>
    public TrayController(MainWindow window, MainViewModel vm, AppHost host, Action exit, Action pushLatestSnapshot)
    {
        _window = window;
        _vm = vm;
        _host = host;
        _exit = exit;
        _pushLatestSnapshot = pushLatestSnapshot;
    }

    /// <summary>True while the window is hidden to the tray.</summary>
    public bool IsHidden { get; private set; }

    /// <summary>True while the icon is in the notification area.</summary>
    public bool HasIcon => _icon is { Visible: true };

    /// <summary>Shows the icon in tray mode (owning copy only), else removes it and shows the window; true = icon shown.</summary>
    public bool Apply(bool trayMode)
    {
        if (trayMode && _host.OwnsSingleInstance)
        {
            EnsureIcon().Visible = true;
            return true;
        }
        if (_icon is not null)
            _icon.Visible = false;
        // Without an icon there would be no way back to a hidden window.
        if (IsHidden)
            Show(null, null);
        return false;
    }

    /// <summary>Hides the window to the tray and lets it drop its visual tree.</summary>
    public void HideToTray()
    {
        IsHidden = true;
        _window.Hide();
        _window.ReleaseContent();
    }

    /// <summary>Brings the window up on <paramref name="page"/>, or on a Settings tab, or as it was.</summary>
    public void Show(string? page, SettingsTab? tab)
    {
        IsHidden = false;
        _pushLatestSnapshot();
        if (tab is { } settingsTab)
            _vm.ShowSettingsTab(settingsTab);
        else if (page is not null)
            _vm.Navigate(page);
        _window.BringToFront();
    }

    /// <summary>Brings the window up where a toast click leads.</summary>
    public void Show(ToastAction? action)
    {
        var (page, section) = action is { } a ? ToastActions.Target(a) : (null, null);
        Show(page, SettingsViewModel.TabFromName(section));
    }

    /// <summary>The hotkey: shows the window when hidden or inactive, else hides it.</summary>
    public void Toggle()
    {
        if (IsHidden || !_window.IsActive)
            Show(null, null);
        else
            HideToTray();
    }

    /// <summary>Opens the menu above the notification area, for the demo's screenshot.</summary>
    public void ShowMenuForDemo()
    {
        var menu = EnsureMenu();
        var area = Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 800, 600);
        menu.Show(new System.Drawing.Point(area.Right - 8, area.Bottom - 8), Forms.ToolStripDropDownDirection.AboveLeft);
    }

    Forms.NotifyIcon EnsureIcon()
    {
        if (_icon is not null)
            return _icon;
        using var stream = Application.GetResourceStream(IconUri).Stream;
        _icon = new Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = Strings.Tray_Tooltip,
            ContextMenuStrip = EnsureMenu(),
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                Show(null, null);
        };
        return _icon;
    }

    Forms.ContextMenuStrip EnsureMenu()
    {
        if (_menu is not null)
            return _menu;
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add(Strings.Tray_Open, null, (_, _) => Show(null, null));
        _menu.Items.Add(Strings.Tray_FreeItNow, null, (_, _) =>
        {
            Show("home", null);
            _ = _vm.Home.OpenFreeItNowWhenReadyAsync();
        });
        _menu.Items.Add(Strings.Tray_Settings, null, (_, _) => Show("settings", null));
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(Strings.Tray_Exit, null, (_, _) => _exit());
        return _menu;
    }

    /// <summary>Removes the icon and frees the menu; safe to repeat.</summary>
    public void Dispose()
    {
        if (_icon is not null)
        {
            _icon.Visible = false;
            _icon.Icon?.Dispose();
            _icon.Dispose();
            _icon = null;
        }
        _menu?.Dispose();
        _menu = null;
    }
}
