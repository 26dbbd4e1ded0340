/*
 * Builds a printable label as a WPF element and arranges labels into a fixed document. Build
 * stacks the shop name, a vector barcode, the code, the item and the price inside a white, clipped
 * border sized in millimetres. Document places one Build result per column on pages one label row
 * tall, so each page is as wide as the strip. Mm turns every size into device-independent units at
 * 96 per inch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Prilarex.Data.Services;

namespace Prilarex.Desktop.Hardware;

/// <summary>The label exactly as it prints - one visual feeds both the on-screen preview and the fixed-page print document, so preview and paper agree.</summary>
public static class LabelVisual
{
    /// <summary>
    /// Blank modules on each side of the bars; they count toward the module total, so the bars
    /// narrow to leave room for them.
    /// </summary>
    private const int QuietModules = 8;

    /// <summary>
    /// One inch is 25.4 mm or 96 units, so a 50 mm label is about 189 units wide.
    /// </summary>
    public static double Mm(double mm) => mm * 96 / 25.4;

    public static FrameworkElement Build(LabelModel l, LabelLayout layout)
    {
        double width = Mm(layout.WidthMm);
        double height = Mm(layout.HeightMm);
        double pad = Mm(1.5);
        var panel = new StackPanel { Width = width - 2 * pad, Margin = new Thickness(pad) };
        // An empty shop name adds no line, so the barcode moves to the top.
        if (l.Shop != "")
            panel.Children.Add(new TextBlock
            {
                Text = l.Shop, FontWeight = FontWeights.Bold, FontSize = 8,
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // The barcode is drawn as vector rectangles, with eight quiet modules on either side.
        int modules = l.Bars.Length + 2 * QuietModules;
        // Every module gets an equal share of the inner width: a 50 mm label leaves about 177.6
        // units inside the padding, and 95 bars plus 16 quiet modules gives about 1.6 units each.
        double moduleWidth = (width - 2 * pad) / modules;
        // At least 6 mm tall. A 25 mm label gives 32% of 94.5, about 30 units, which is above the
        // 22.7-unit floor.
        double barHeight = Math.Max(Mm(6), height * 0.32);
        var barcode = new Canvas
        {
            Width = width - 2 * pad,
            Height = barHeight,
            Background = Brushes.White,
        };
        for (int i = 0; i < l.Bars.Length; i++)
            if (l.Bars[i])
            {
                var module = new System.Windows.Shapes.Rectangle
                {
                    Width = moduleWidth,
                    Height = barHeight,
                    Fill = Brushes.Black,
                    SnapsToDevicePixels = true,
                };
                // Bar i starts after the left quiet zone; the right quiet zone is the canvas width
                // left undrawn.
                Canvas.SetLeft(module, (i + QuietModules) * moduleWidth);
                barcode.Children.Add(module);
            }
        panel.Children.Add(barcode);
        panel.Children.Add(new TextBlock
        {
            Text = l.Code, FontSize = 6.5, FontFamily = new FontFamily("Consolas"),
            TextAlignment = TextAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = l.Item, FontSize = 7.5,
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        panel.Children.Add(new TextBlock
        {
            Text = l.PriceText, FontSize = 8.5, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
        });
        var root = new Border { Width = width, Height = height, Background = Brushes.White, Child = panel };
        // Clip like a label, so a long name cannot bleed onto the next one.
        root.ClipToBounds = true;
        return root;
    }

    /// <summary>Labels laid across as many columns as the strip has, one roll length each.</summary>
    public static FixedDocument Document(IReadOnlyList<LabelModel> labels, LabelLayout layout)
    {
        var document = new FixedDocument();
        // Columns sit side by side with one gap between neighbours: three 30 mm labels with 2 mm
        // gaps make a 94 mm page.
        double pageWidth = layout.Columns * Mm(layout.WidthMm) + (layout.Columns - 1) * Mm(layout.GapMm);
        double pageHeight = Mm(layout.HeightMm);
        document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
        // One page per row of labels. The last row may be short, and an empty list gives a
        // document with no pages.
        for (int start = 0; start < labels.Count; start += layout.Columns)
        {
            var page = new FixedPage { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
            for (int column = 0; column < layout.Columns && start + column < labels.Count; column++)
            {
                var label = Build(labels[start + column], layout);
                FixedPage.SetLeft(label, column * (Mm(layout.WidthMm) + Mm(layout.GapMm)));
                page.Children.Add(label);
            }
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }
        return document;
    }
}
