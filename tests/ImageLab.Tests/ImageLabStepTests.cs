/*
 * Drives image lab steps against small in-memory layer stacks and checks the stacks they leave
 * behind. Drawn builds an 8 by 6 black picture with a white block. Run wraps a stack in a
 * StepContext and executes a step, and each test then inspects the context's stack, metrics and
 * region. Two private steps take the place of real ones: one thresholds the red channel into a
 * mask and adds a box overlay, the other inverts the whole picture through OpenCV. Later tests
 * cover cropping, resizing, calibration, masks taken from Mat views, layer naming and SDK version
 * checks.
 */
using Jalsavo.SolneLia.Entities;
using OpenCvSharp;
using Zalralix.ImageLab;

namespace ImageLab.Tests;

public sealed class ImageLabStepTests
{
    /// <summary>
    /// Every picture in these tests is 8 by 6, so each layer has 48 pixels.
    /// </summary>
    private const int W = 8, H = 6;

    /// <summary>
    /// The attribute alone sets the layer wiring: the step reads the image layer, and its output is
    /// added as a mask named Bright and made active.
    /// </summary>
    [StepLayers(Input = LayerKind.Image, Output = LayerOutput.AddAndActivate, OutputKind = LayerKind.Mask, OutputName = "Bright")]
    private sealed class BrightAreasStep : ImageLabStep
    {
        public override void Execute(StepContext context)
        {
            var rgb = context.InputRgb24;
            var mask = new byte[context.Width * context.Height];
            // Only the red byte of each RGB triple is tested; on Drawn's picture that marks the 12
            // pixels of the white block.
            for (var i = 0; i < mask.Length; i++) mask[i] = rgb[i * 3] > 127 ? (byte)255 : (byte)0;
            // 12 of 48 pixels gives 12 * 100 / 48 = 25 percent, which the first test expects.
            context.Report("bright.area", "Bright area", mask.Count(value => value > 0) * 100.0 / mask.Length, "%");
            // A null name lets the context fall back to the declared output name.
            context.AddMask(null, mask);
            // The polygon's corners are the first and last pixels of the white block, so the crop
            // and resize tests can trace them.
            context.AddOverlay(new ImageLabOverlay("Box", "#fff", [[new PointInt(2, 1), new PointInt(5, 3)]]));
        }
    }

    private sealed class InvertStep : MatTransformStep
    {
        /// <summary>
        /// Inverts in place, so the Mat handed in is the one whose pixels change.
        /// </summary>
        protected override void Transform(Mat mat, StepContext context) => Cv2.BitwiseNot(mat, mat);
    }

    /// <summary>Black, with a white 4 x 3 square whose top left corner is (2, 1).</summary>
    private static LayerStack Drawn(byte[]? alpha = null)
    {
        // Rows 1 to 3 and columns 2 to 5 are filled with 255; every other byte stays 0.
        var rgb = new byte[W * H * 3];
        for (var y = 1; y < 4; y++)
            for (var x = 2; x < 6; x++)
                rgb.AsSpan((y * W + x) * 3, 3).Fill(255);
        return LayerStack.FromImage(W, H, rgb, alpha);
    }

    /// <summary>
    /// Resolves the input layer the step declares and runs the step directly with no cancellation,
    /// returning the context so its updated stack can be inspected.
    /// </summary>
    private static StepContext Run(ImageLabStep step, LayerStack stack)
    {
        var context = new StepContext(stack, stack.Resolve(step.Layers.Input)!, step.Layers, step.DisplayName, CancellationToken.None);
        step.Execute(context);
        return context;
    }

    [Fact]
    public void StepAddsAMaskBesideThePictureAndReportsOnIt()
    {
        var context = Run(new BrightAreasStep(), Drawn());

        // The overlays land in a vector layer named after the declared output, made unique beside the mask.
        Assert.Equal(["Image", "Bright", "Bright 2"], context.Stack.Layers.Select(layer => layer.Name));
        Assert.Equal("Bright", context.Stack.ActiveLayerName);
        Assert.Equal(LayerKind.Vector, context.Stack.Layers[2].Kind);
        Assert.Equal(25.0, Assert.Single(context.Metrics).Value);
        // The region is the bounding box of the white block.
        var region = context.Region();
        Assert.Equal((2, 1, 4, 3), (region!.Left, region.Top, region.Width, region.Height));

        // Running again on the grown stack shows the naming counting on past the names already
        // taken.
        var again = Run(new BrightAreasStep(), context.Stack);
        Assert.Equal("Bright 3", again.Stack.ActiveLayerName);
        Assert.Equal(LayerKind.Vector, again.Stack.Find("Bright 4")!.Kind);
    }

    [Fact]
    public void MatStepTransformsThePictureWithItsAlpha()
    {
        // Alpha runs from 0 to 47, a different value per pixel, so a change to any of them shows.
        var alpha = Enumerable.Range(0, W * H).Select(i => (byte)i).ToArray();
        var step = new InvertStep();

        var layer = Run(step, Drawn(alpha)).Stack.Active;

        Assert.Equal(LayerKind.Image, layer.Kind);
        // Pixel (0, 0) was black and pixel (2, 1) was white before the inversion.
        Assert.Equal([255, 255, 255], layer.Rgb24![..3]);
        Assert.Equal([0, 0, 0], layer.Rgb24.AsSpan((1 * W + 2) * 3, 3).ToArray());
        // The Mat the step got was BGRA, so the alpha channel was inverted with the colours.
        Assert.Equal(alpha.Select(value => (byte)(255 - value)), layer.Alpha!);
        // InvertStep sets none of these, so they come from the base step's defaults.
        Assert.Equal(("invert", "Invert", "puzzle"), (step.TypeId, step.DisplayName, step.Icon));
    }

    [Fact]
    public void CropAndResizeCarryEveryLayerAlong()
    {
        var context = Run(new BrightAreasStep(), Drawn());

        // Cropping to exactly the white block leaves a mask of 255 everywhere and shifts the box
        // by (-2, -1): (2, 1) to (0, 0) and (5, 3) to (3, 2).
        context.Crop(2, 1, 4, 3);
        Assert.All(context.Stack.Layers, layer => Assert.Equal((4, 3), (layer.Width, layer.Height)));
        Assert.All(context.Stack.Find("Bright")!.Mask!, value => Assert.Equal(255, value));
        Assert.Equal([new PointInt(0, 0), new PointInt(3, 2)], context.Stack.Layers[2].Shapes![0].Polygons[0]);

        // Doubling 4 by 3 to 8 by 6 scales the corner (3, 2) to (6, 4).
        context.Resize(8, 6);
        Assert.Equal(8 * 6 * 3, context.Stack.Find("Image")!.Rgb24!.Length);
        Assert.Equal([new PointInt(0, 0), new PointInt(6, 4)], context.Stack.Layers[2].Shapes![0].Polygons[0]);
    }

    [Fact]
    public void ResizeScalesTheCalibrationWithThePixels()
    {
        // Width doubles and height halves, so millimetres per pixel go to 0.01 / 2 = 0.005 across
        // and 0.01 * 2 = 0.02 down.
        var stack = LayerGeometry.Resize(Drawn().WithCalibration(0.01), W * 2, H / 2);

        Assert.Equal((0.005, 0.02), (stack.MillimetersPerPixelX, stack.MillimetersPerPixelY));
    }

    [Fact]
    public void AMatCutFromAWiderOneIsStoredRowByRow()
    {
        var context = Run(new BrightAreasStep(), Drawn());
        using var wide = new Mat(H, W * 2, MatType.CV_8UC1, Scalar.All(0));
        // The left view shares the wide Mat's 16-byte rows, so copying 48 bytes straight through
        // would pull in zeros from the right half; all 255 shows each row was copied on its own.
        using var left = wide[new Rect(0, 0, W, H)];
        left.SetTo(Scalar.All(255));

        var layer = context.AddMat("Left", left);

        Assert.All(layer.Mask!, value => Assert.Equal(255, value));
    }

    [Fact]
    public void StackNamesStayUniqueAcrossRenameAndReorder()
    {
        // The mask is made active before the rename, so the test can see the active name follow
        // it.
        var stack = Drawn().With(ImageLayer.FromMask("Mask", W, H, new byte[W * H])).WithActive("Mask");

        // Renaming onto the taken name Image gives Image 2.
        var renamed = stack.Rename("Mask", "Image");
        Assert.Equal(["Image", "Image 2"], renamed.Layers.Select(layer => layer.Name));
        Assert.Equal("Image 2", renamed.ActiveLayerName);
        // An offset of -5 reaches past the front, and the layer ends up first.
        Assert.Equal(["Image 2", "Image"], renamed.Reorder("Image 2", -5).Layers.Select(layer => layer.Name));
        // An unknown name returns the very same stack instance.
        Assert.Same(renamed, renamed.Rename("missing", "x"));
    }

    [Theory]
    [InlineData("1.7", true)]
    [InlineData("1", true)]
    [InlineData("2.0", false)]
    [InlineData(null, false)]
    public void OnlyPackagesOfTheSameMajorVersionAreCompatible(string? apiVersion, bool compatible)
    {
        // A version starting with 1 passes while 2.0 or no version fails, and an error message
        // comes back exactly when it fails.
        Assert.Equal(compatible, ImageLabSdkVersion.IsCompatible(apiVersion, out var error));
        Assert.Equal(compatible, error is null);
    }
}
