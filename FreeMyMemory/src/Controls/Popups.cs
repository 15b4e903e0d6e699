/*
 * Provides a right-aligned placement callback and an attached CloseOnEscape property for popups.
 * Turning CloseOnEscape on hooks the popup's own key presses for good, and hooks the placement
 * target's key presses while the popup is open, so Escape closes it from either side.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FreeMyMemory.Controls;

/// <summary>Popup helpers: a right-aligned placement, and Escape-to-close. A Popup lives outside its
/// target's visual tree, so Escape pressed on the target has to be seen there too, and focus handed back.</summary>
public static class Popups
{
    /// <summary>Aligns the popup's right edge with the target's, below the target, or above it when below
    /// does not fit on screen.</summary>
    public static readonly CustomPopupPlacementCallback AlignRight =
        (popup, target, _) => new[]
        {
            new CustomPopupPlacement(new Point(target.Width - popup.Width, target.Height), PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(new Point(target.Width - popup.Width, -popup.Height), PopupPrimaryAxis.Horizontal)
        };

    public static readonly DependencyProperty CloseOnEscapeProperty = DependencyProperty.RegisterAttached("CloseOnEscape",
        typeof(bool), typeof(Popups), new PropertyMetadata(false, OnCloseOnEscapeChanged));

    public static bool GetCloseOnEscape(Popup popup) => (bool)popup.GetValue(CloseOnEscapeProperty);
    public static void SetCloseOnEscape(Popup popup, bool value) => popup.SetValue(CloseOnEscapeProperty, value);

    private static void OnCloseOnEscapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Popup popup || e.NewValue is not true)
            return;

        // The target's handler is kept in a variable so that Closed removes the same delegate that
        // Opened added.
        KeyEventHandler onTargetKey = (_, k) => CloseOnEsc(popup, k);
        popup.PreviewKeyDown += (_, k) => CloseOnEsc(popup, k);
        popup.Opened += (_, _) =>
        {
            if (popup.PlacementTarget is { } target) target.PreviewKeyDown += onTargetKey;
        };
        popup.Closed += (_, _) =>
        {
            if (popup.PlacementTarget is { } target) target.PreviewKeyDown -= onTargetKey;
        };
    }

    private static void CloseOnEsc(Popup popup, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !popup.IsOpen) return;
        popup.IsOpen = false;
        // Focus goes back to the target, such as the toggle, so keyboard use continues where the
        // menu was opened. Marking the event handled stops Escape from being acted on further
        // along the route.
        popup.PlacementTarget?.Focus();
        e.Handled = true;
    }
}
