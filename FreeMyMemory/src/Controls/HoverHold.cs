/*
 * An attached property that sets IHoverHold.HoldPositions to true when the mouse enters and to
 * false when it leaves. The handlers look up the current target when the event fires, so one
 * static pair of handlers serves every element.
 */
using System.Windows;
using System.Windows.Input;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Controls;

/// <summary>Holds a view model's positions while the pointer is over the element it is attached to, and
/// releases them when the pointer leaves or the target is replaced.</summary>
public static class HoverHold
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target",
        typeof(IHoverHold), typeof(HoverHold), new PropertyMetadata(null, OnTargetChanged));

    public static IHoverHold? GetTarget(DependencyObject d) => (IHoverHold?)d.GetValue(TargetProperty);

    public static void SetTarget(DependencyObject d, IHoverHold? value) => d.SetValue(TargetProperty, value);

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only UIElements raise mouse events, so any other object gets no handlers.
        if (d is not UIElement element) return;

        // Removing the handlers before adding them keeps a single subscription per element when
        // the target is replaced several times. Removing a handler that was never added does
        // nothing.
        element.MouseEnter -= OnEnter;
        element.MouseLeave -= OnLeave;
        if (e.OldValue is IHoverHold old) old.HoldPositions = false;
        if (e.NewValue is null) return;

        element.MouseEnter += OnEnter;
        element.MouseLeave += OnLeave;
    }

    private static void OnEnter(object sender, MouseEventArgs e)
    {
        if (sender is DependencyObject d && GetTarget(d) is { } target) target.HoldPositions = true;
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        if (sender is DependencyObject d && GetTarget(d) is { } target) target.HoldPositions = false;
    }
}
