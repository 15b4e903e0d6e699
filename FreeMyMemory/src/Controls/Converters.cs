/*
 * Holds two binding converters and DocViewer, which turns a list of DocBlock values into a themed
 * FlowDocument. Assigning Blocks runs Rebuild, which creates a new document each time. Consecutive
 * Bullet blocks are gathered into one bulleted list, and any other block ends that list and becomes
 * a styled paragraph. Fonts and colours are set as resource references, so the document follows
 * theme changes without a rebuild.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using FreeMyMemory.Core.Pages;

namespace FreeMyMemory.Controls;

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not exactly true converts to true, including null and non-bool values.
    /// ConvertBack applies the same rule, so a two-way binding inverts in both directions.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is true);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is true);
}

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null or string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Turns the catalogue's blocks into a FlowDocument.</summary>
public sealed class DocViewer : FlowDocumentScrollViewer
{
    public static readonly DependencyProperty BlocksProperty = DependencyProperty.Register(nameof(Blocks),
        typeof(IReadOnlyList<DocBlock>), typeof(DocViewer),
        new PropertyMetadata(null, (d, _) => ((DocViewer)d).Rebuild()));

    public DocViewer()
    {
        IsToolBarVisible = false;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = false;
    }

    public IReadOnlyList<DocBlock>? Blocks
    {
        get => (IReadOnlyList<DocBlock>?)GetValue(BlocksProperty);
        set => SetValue(BlocksProperty, value);
    }

    private void Rebuild()
    {
        var document = new FlowDocument
        {
            // The base size, inherited by every run that does not set its own.
            PagePadding = new Thickness(0, 0, 12, 0), FontSize = 13, TextAlignment = TextAlignment.Left
        };
        document.SetResourceReference(FlowDocument.FontFamilyProperty, "FontUi");
        document.SetResourceReference(FlowDocument.ForegroundProperty, "Text");
        document.SetResourceReference(FlowDocument.BackgroundProperty, "Bg");

        List? list = null;
        // A null Blocks gives an empty document instead of failing.
        foreach (var block in Blocks ?? [])
        {
            if (block.Kind == DocBlockKind.Bullet)
            {
                // The list is created at its first item and added to the document then, so a run
                // of items shares one List. Resetting it to null below makes the next run start a
                // new list. For example, Bullet, Bullet, Paragraph, Bullet gives a two-entry list, a
                // paragraph, and then a one-entry list.
                list ??= new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(18, 0, 0, 0) };
                if (list.ListItems.Count == 0) document.Blocks.Add(list);
                var item = Paragraph(block);
                item.Margin = new Thickness(0, 0, 0, 4);
                list.ListItems.Add(new ListItem(item));
                continue;
            }

            list = null;
            var paragraph = Paragraph(block);
            // Any kind other than the three heading levels, including plain text, keeps the base
            // size of 13 and gets a 10-pixel bottom margin.
            switch (block.Kind)
            {
                case DocBlockKind.Heading1:
                    paragraph.FontSize = 20;
                    paragraph.FontWeight = FontWeights.Bold;
                    paragraph.Margin = new Thickness(0, 0, 0, 10);
                    break;
                case DocBlockKind.Heading2:
                    paragraph.FontSize = 15;
                    paragraph.FontWeight = FontWeights.Bold;
                    paragraph.Margin = new Thickness(0, 12, 0, 6);
                    break;
                case DocBlockKind.Heading3:
                    paragraph.FontSize = 13.5;
                    paragraph.FontWeight = FontWeights.SemiBold;
                    paragraph.Margin = new Thickness(0, 8, 0, 4);
                    break;
                default:
                    paragraph.Margin = new Thickness(0, 0, 0, 10);
                    break;
            }
            document.Blocks.Add(paragraph);
        }
        // Assigning a new document replaces everything shown before.
        Document = document;
    }

    /// <summary>A paragraph of spans: bold spans are semi-bold, code spans use the monospace font on the
    /// theme's surface colour.</summary>
    private static Paragraph Paragraph(DocBlock block)
    {
        var paragraph = new Paragraph();
        // Bold and Code can be combined on one span, and each span becomes one Run with no spacing
        // added between spans.
        foreach (var span in block.Spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) run.FontWeight = FontWeights.SemiBold;
            if (span.Code)
            {
                run.SetResourceReference(TextElement.FontFamilyProperty, "FontMono");
                run.SetResourceReference(TextElement.BackgroundProperty, "Surface");
            }
            paragraph.Inlines.Add(run);
        }
        return paragraph;
    }
}
