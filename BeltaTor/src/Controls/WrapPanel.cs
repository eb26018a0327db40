using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// Lays its children out left to right and wraps onto a new line where the width runs out, with
/// one <see cref="Spacing"/> between items on a line and between lines.
/// </summary>
public sealed class WrapPanel : Panel
{
    private double spacing;

    /// <summary>The gap between neighbouring items and between lines.</summary>
    public double Spacing
    {
        get => spacing;
        set { spacing = value; InvalidateMeasure(); }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Place(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize) => Place(finalSize.Width, arrange: true);

    /// <summary>Walks the children line by line; arranges them when asked, and gives the size they take.</summary>
    private Size Place(double width, bool arrange)
    {
        double x = 0, y = 0, line = 0, widest = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // A child that does not fit after others starts the next line.
            if (x > 0 && x + size.Width > width)
            {
                y += line + spacing;
                x = line = 0;
            }
            if (arrange)
                child.Arrange(new Rect(x, y, size.Width, size.Height));
            widest = Math.Max(widest, x + size.Width);
            x += size.Width + spacing;
            line = Math.Max(line, size.Height);
        }
        return new Size(widest, y + line);
    }
}
