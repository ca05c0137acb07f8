/*
 * Checks SceneFrame.Resolve for every offered shape and size pair. Each frame's width and height
 * must be multiples of 16, its area must be within 5% of the size's target pixel count, and its
 * width-to-height ratio must be within 3% of the shape's ratio. The default shape and size must
 * resolve to exactly 1024 by 1024.
 */
using Calletec.Core.Rendering;
using DradeDor.Sections.Scenes;

namespace DradeDor.Tests.Scenes;

public sealed class SceneFrameTests
{
    [Fact]
    public void Every_offered_frame_keeps_its_size_and_shape_on_sixteen_pixel_edges()
    {
        foreach (var shape in SceneShapeOption.All)
        foreach (var size in SceneSizeOption.All)
        {
            var frame = SceneFrame.Resolve(shape.Shape, size.Size);
            Assert.Equal(0, frame.Width % 16);
            Assert.Equal(0, frame.Height % 16);
            Assert.InRange(frame.Width * frame.Height, size.Size.TargetPixels * 0.95, size.Size.TargetPixels * 1.05);
            // Casting to double keeps the ratio from being integer division. For a 2:3 shape the
            // ratio is about 0.667, and with the 3% margin about 0.647 to 0.687 passes.
            Assert.InRange((double)frame.Width / frame.Height,
                shape.Shape.RatioWidth / (double)shape.Shape.RatioHeight * 0.97,
                shape.Shape.RatioWidth / (double)shape.Shape.RatioHeight * 1.03);
        }
        Assert.Equal(new SceneFrame(1024, 1024), SceneFrame.Resolve(SceneShapeOption.Default.Shape, SceneSizeOption.Default.Size));
    }
}
