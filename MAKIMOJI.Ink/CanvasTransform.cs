/*
 * Maps between window pixels and a square logical canvas whose side is
 * InkBootstrap.LogicalCanvasSize, placing that square as the largest one centered in the pixel
 * area. Create builds the mapping, and PixelToLogical and LogicalToPixel undo each other for the
 * same instance.
 */
using System;

namespace MAKIMOJI.Ink;

public readonly struct CanvasTransform
{
    private CanvasTransform(double scale, double originX, double originY)
    {
        Scale = scale;
        OriginX = originX;
        OriginY = originY;
    }

    public double Scale { get; }
    public double OriginX { get; }
    public double OriginY { get; }

    public static CanvasTransform Create(double pixelWidth, double pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0 ||
            double.IsNaN(pixelWidth) || double.IsNaN(pixelHeight) ||
            double.IsInfinity(pixelWidth) || double.IsInfinity(pixelHeight))
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "Canvas dimensions must be positive.");
        }

        // The shorter side sets the square and the spare length on the longer side is split
        // evenly: for 800 by 600 pixels the square is 600 wide, the origin is (100, 0), and Scale
        // is 600 divided by the logical size.
        var pixels = Math.Min(pixelWidth, pixelHeight);
        return new CanvasTransform(
            pixels / InkBootstrap.LogicalCanvasSize,
            (pixelWidth - pixels) / 2.0,
            (pixelHeight - pixels) / 2.0);
    }

    public System.Windows.Point PixelToLogical(System.Windows.Point pixel)
    {
        return new System.Windows.Point((pixel.X - OriginX) / Scale, (pixel.Y - OriginY) / Scale);
    }

    public System.Windows.Point LogicalToPixel(System.Windows.Point logical)
    {
        return new System.Windows.Point(
            OriginX + logical.X * Scale,
            OriginY + logical.Y * Scale);
    }
}
