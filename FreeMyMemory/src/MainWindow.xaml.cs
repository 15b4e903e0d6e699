/*
 * Hosts the ShellView, which is built on demand by EnsureContent and dropped by ReleaseContent,
 * and tells the view model whether the window is really on screen. BringToFront shows the window,
 * restores it from minimised and raises it.
 */
using System.Windows;
using FreeMyMemory.Themes;
using FreeMyMemory.ViewModels;
using FreeMyMemory.Views;

namespace FreeMyMemory;

public partial class MainWindow : Window
{
    readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        // The native frame follows the theme; set once the handle exists.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        // A minimise doesn't clear IsVisible, so the window state is read as well.
        StateChanged += (_, _) => ReportShown();
        IsVisibleChanged += (_, _) => ReportShown();
        // The shell carries the banner's animation; casting here keeps it out of the
        // view model.
        vm.AdminBannerFlash += (_, _) => (Content as ShellView)?.FlashAdminBanner();
    }

    /// <summary>Builds the visual tree on first use.</summary>
    public void EnsureContent()
    {
        if (Content is null) Content = new ShellView();
    }

    public void ReleaseContent() => Content = null;

    /// <summary>
    /// It counts as shown only when it is visible and not minimised.
    /// </summary>
    void ReportShown() => _vm.OnWindowShownChanged(IsVisible && WindowState is not WindowState.Minimized);

    public void BringToFront()
    {
        EnsureContent();
        if (!IsVisible) Show();
        if (WindowState is WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and then clearing it raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }
}
