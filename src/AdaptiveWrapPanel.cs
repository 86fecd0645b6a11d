/*
 * Lays out children as a grid of equal-width tiles, taking the column count from the available
 * width so tiles wrap into more rows as the panel narrows. Measure and arrange both derive columns
 * and tile width from the width they receive. Each then walks the children in order, closing a row
 * every cols items or at the last child. Arrange reuses the DesiredSize heights stored during
 * measure.
 */
using System;
using Microsoft.UI.Xaml.Controls;

namespace PelraTia.App;

/// <summary>
/// Responsive tile panel that picks a column count from the available width.
/// </summary>
internal sealed class AdaptiveWrapPanel : Panel
{
    public double MinItemWidth { get; set; } = 150;
    public double Gap { get; set; } = 8;

    /// <summary>
    /// Fits as many columns as the width allows, at least one and never more than the child count;
    /// unbounded width puts every child in one row. Example: width 500, MinItemWidth 150, Gap 8
    /// gives floor(508 / 158) = 3.
    /// </summary>
    private int ColumnsFor(double width, int count) =>
        double.IsInfinity(width) ? Math.Max(1, count) :
        Math.Min(Math.Max(1, count),
                 Math.Max(1, (int)Math.Floor((width + Gap) / (MinItemWidth + Gap))));

    /// <summary>
    /// Shares the width left after the gaps between columns, so 500 wide with 3 columns gives (500
    /// - 16) / 3, about 161.33 per tile.
    /// </summary>
    private double ItemWidthFor(double width, int columns) =>
        double.IsInfinity(width) ? MinItemWidth : Math.Max(0, (width - (columns - 1) * Gap) / columns);

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        int count = Children.Count;
        if (count == 0) return new Windows.Foundation.Size(0, 0);

        int cols = ColumnsFor(availableSize.Width, count);
        double itemWidth = ItemWidthFor(availableSize.Width, cols);
        double height = 0, rowHeight = 0;
        for (int i = 0; i < count; i++)
        {
            Children[i].Measure(new Windows.Foundation.Size(itemWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            if ((i + 1) % cols == 0 || i == count - 1)
            {
                // A gap is added only between rows, never above the first row.
                height += rowHeight + (height > 0 ? Gap : 0);
                rowHeight = 0;
            }
        }

        double width = double.IsInfinity(availableSize.Width)
            ? cols * itemWidth + (cols - 1) * Gap
            : availableSize.Width;
        return new Windows.Foundation.Size(width, height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        int count = Children.Count;
        if (count == 0) return finalSize;

        int cols = ColumnsFor(finalSize.Width, count);
        double itemWidth = ItemWidthFor(finalSize.Width, cols);
        double top = 0, rowHeight = 0;
        for (int i = 0, rowStart = 0; i < count; i++)
        {
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            if ((i + 1) % cols == 0 || i == count - 1)
            {
                // Every tile in a row is arranged at the height of the row's tallest child.
                for (int j = rowStart; j <= i; j++)
                    Children[j].Arrange(new Windows.Foundation.Rect(
                        (j - rowStart) * (itemWidth + Gap), top, itemWidth, rowHeight));
                top += rowHeight + Gap;
                rowHeight = 0;
                rowStart = i + 1;
            }
        }
        return finalSize;
    }
}
