/*
 * Draws a row or column of percentage bars straight onto the drawing context, with no child
 * elements. Every property is registered with AffectsRender, so assigning Values, a brush or the
 * orientation triggers OnRender. OnRender divides the length evenly among the values after
 * subtracting the gaps, then draws the track and the clamped fill for each cell. Changing an
 * element inside the same list does not redraw; a new list has to be assigned.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FreeMyMemory.Controls;

/// <summary>A run of bars, each filled to its value read as a percentage. Horizontal stacks the cells down the
/// height, each filled from the left; vertical lines them up along the width, each filled from the bottom. More
/// than 32 cells narrow the gap between them from two pixels to one.</summary>
public sealed class BarStrip : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IReadOnlyList<double>), typeof(BarStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(BarStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(BarStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(Orientation), typeof(BarStrip),
        new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsRender));

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public IReadOnlyList<double>? Values
    {
        get => (IReadOnlyList<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Drawn behind the fill, in full, so an idle cell still shows what the strip could hold.</summary>
    public Brush? TrackBrush
    {
        get => (Brush?)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    /// <summary>
    /// Given unbounded space, such as inside a StackPanel, the strip asks for 120 by 24; otherwise
    /// it takes all the space offered.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 120 : available.Width,
        double.IsInfinity(available.Height) ? 24 : available.Height);

    protected override void OnRender(DrawingContext dc)
    {
        var values = Values;
        double width = ActualWidth, height = ActualHeight;
        // Null or empty values, or a zero-sized element, draw nothing at all, not even the track.
        if (values is not { Count: > 0 } || width <= 0 || height <= 0) return;

        double gap = values.Count > 32 ? 1 : 2;
        if (Orientation == Orientation.Horizontal)
        {
            // For example, a height of 100 with 5 values and a gap of 2 gives (100 - 8) / 5 = 18.4
            // per cell. The floor of 1 keeps cells visible when the gaps use up the space, and the
            // break below skips cells that would start past the bottom.
            double cellHeight = Math.Max(1, (height - gap * (values.Count - 1)) / values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                double y = i * (cellHeight + gap);
                if (y >= height) break;
                if (TrackBrush is { } track) dc.DrawRectangle(track, null, new Rect(0, y, width, cellHeight));
                double value = values[i];
                // Values are read as percentages: 45 fills 45%, negative values draw no fill,
                // values above 100 fill the cell, and NaN or infinity draws no fill.
                double fraction = double.IsFinite(value) ? Math.Clamp(value / 100, 0, 1) : 0;
                if (fraction > 0 && Fill is { } fill) dc.DrawRectangle(fill, null, new Rect(0, y, width * fraction, cellHeight));
            }

            return;
        }

        // A column cell spans the full height and fills from the bottom.
        double cellWidth = Math.Max(1, (width - gap * (values.Count - 1)) / values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            double x = i * (cellWidth + gap);
            if (x >= width) break;
            if (TrackBrush is { } track) dc.DrawRectangle(track, null, new Rect(x, 0, cellWidth, height));
            double value = values[i];
            double fraction = double.IsFinite(value) ? Math.Clamp(value / 100, 0, 1) : 0;
            // The fill starts at height * (1 - fraction). With a height of 40 and a value of 25,
            // it spans y 30 to 40.
            if (fraction > 0 && Fill is { } fill) dc.DrawRectangle(fill, null, new Rect(x, height * (1 - fraction), cellWidth, height * fraction));
        }
    }
}
