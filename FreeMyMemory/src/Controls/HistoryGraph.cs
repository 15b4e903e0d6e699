/*
 * Draws a performance tile's recent history straight onto the drawing context, with no child
 * elements. Every property is registered with AffectsRender, so assigning Values, Maximum,
 * Capacity or a brush triggers OnRender. The width holds Capacity points, the newest at the right
 * edge, so a history shorter than the span fills from the right and a longer one shows its newest
 * Capacity points. Each value is scaled to Maximum, or to the highest value when Maximum is NaN,
 * and the area under the line is filled over the track.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FreeMyMemory.Controls;

/// <summary>An area graph of recent values, oldest first, ending at the right edge with the newest.</summary>
public sealed class HistoryGraph : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IReadOnlyList<double>), typeof(HistoryGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(HistoryGraph),
        new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CapacityProperty = DependencyProperty.Register(
        nameof(Capacity), typeof(int), typeof(HistoryGraph),
        new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(HistoryGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(HistoryGraph),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The history, oldest first.</summary>
    public IReadOnlyList<double>? Values
    {
        get => (IReadOnlyList<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    /// <summary>The value drawn at full height; NaN scales to the highest value in <see cref="Values"/>.</summary>
    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>How many points the span holds across the width.</summary>
    public int Capacity
    {
        get => (int)GetValue(CapacityProperty);
        set => SetValue(CapacityProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Drawn behind the graph, in full, so the empty part of the span still shows.</summary>
    public Brush? TrackBrush
    {
        get => (Brush?)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    /// <summary>Given unbounded space the graph asks for 120 by 24; otherwise it takes all the space offered.</summary>
    protected override Size MeasureOverride(Size available) => new(
        double.IsInfinity(available.Width) ? 120 : available.Width,
        double.IsInfinity(available.Height) ? 24 : available.Height);

    protected override void OnRender(DrawingContext dc)
    {
        var values = Values;
        double width = ActualWidth, height = ActualHeight;
        // Null or empty values, or a zero-sized element, draw nothing at all, not even the track.
        if (values is not { Count: > 0 } || width <= 0 || height <= 0) return;
        if (TrackBrush is { } track) dc.DrawRectangle(track, null, new Rect(0, 0, width, height));
        if (Fill is not { } fill) return;

        // Only the newest Capacity points fit; the step between points spreads the span over the
        // width, so point Capacity - 1 back sits at the left edge and the newest at the right.
        int capacity = Math.Max(Capacity, 2);
        int count = Math.Min(values.Count, capacity);
        int first = values.Count - count;
        double step = width / (capacity - 1);

        // NaN scales to the highest finite value; all zeros (or a scale of 0) draw flat.
        double max = Maximum;
        if (double.IsNaN(max))
        {
            max = 0;
            for (int i = first; i < values.Count; i++)
                if (double.IsFinite(values[i])) max = Math.Max(max, values[i]);
        }

        double Y(double value) => max > 0 && double.IsFinite(value) ? height * (1 - Math.Clamp(value / max, 0, 1)) : height;

        // A single point fills the width as a flat band at its height.
        double left = count > 1 ? width - step * (count - 1) : 0;
        var area = new StreamGeometry();
        using (var g = area.Open())
        {
            g.BeginFigure(new Point(left, height), isFilled: true, isClosed: true);
            if (count == 1) g.LineTo(new Point(0, Y(values[first])), true, false);
            for (int i = 0; i < count; i++)
                g.LineTo(new Point(width - step * (count - 1 - i), Y(values[first + i])), true, false);
            g.LineTo(new Point(width, height), true, false);
        }
        area.Freeze();
        dc.DrawGeometry(fill, null, area);
    }
}
