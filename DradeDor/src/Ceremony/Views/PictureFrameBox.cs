/*
 * Sizes its child to the largest 4:5 box that fits, using one fit function in both passes so
 * measure and arrange agree.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace DradeDor.Ceremony.Views;

/// <summary>
/// 与えられた領域に幅と高さの比 4:5 で収まるサイズを測り、そのサイズで中身を Arrange する。
/// </summary>
public sealed class PictureFrameBox : Decorator
{
    /// <summary>
    /// Width over height: a 500-high box is 400 wide.
    /// </summary>
    public const double Ratio = 0.8; // W/H

    protected override Size MeasureOverride(Size availableSize)
    {
        var content = Fit(availableSize);
        Child?.Measure(content);
        return content;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var content = Fit(finalSize);
        // Placed at the origin, so unused room is left on the right or bottom.
        Child?.Arrange(new Rect(content));
        return content;
    }

    private static Size Fit(Size room)
    {
        var w = room.Width;
        var h = room.Height;
        // With no bound on either side, a fixed 400 by 500 is used.
        if (!double.IsFinite(w) && !double.IsFinite(h))
        {
            return new Size(400, 500);
        }

        // Given 300 by 500, full height would need 400 wide, so width decides and gives 300 by
        // 375. Flooring keeps the result within the room.
        if (!double.IsFinite(h) || (double.IsFinite(w) && w < h * Ratio))
        {
            return new Size(Math.Floor(w), Math.Floor(w / Ratio)); // 幅で決まる
        }

        return new Size(Math.Floor(h * Ratio), Math.Floor(h)); // 高さで決まる
    }
}
