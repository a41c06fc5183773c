/*
 * Draws two red squares and one blue square on a black 80×60 BGR image. It then checks that
 * particle analysis with one red class, whose hue range wraps from 170 past zero to 10, returns
 * only the two red squares with their centroids and bounding boxes.
 */
using Jalsavo.SolneLia.Entities;
using Jalsavo.SolneLia.Imaging.Business;
using Jalsavo.SolneLia.Imaging.Entities;
using OpenCvSharp;

namespace SolneLia.Tests;

public class ImagingTests
{
    /// <summary>Two red squares and a blue one: the red class, whose hue wraps through zero, finds the two red ones.</summary>
    [Fact]
    public void Particles_of_a_colour_class_are_found_and_measured()
    {
        // Mat takes rows before columns, so the image is 60 pixels high and 80 wide.
        using var image = new Mat(60, 80, MatType.CV_8UC3, Scalar.All(0));
        Cv2.Rectangle(image, new Rect(10, 10, 10, 10), new Scalar(0, 0, 255), -1);
        Cv2.Rectangle(image, new Rect(50, 30, 10, 10), new Scalar(0, 0, 255), -1);
        Cv2.Rectangle(image, new Rect(30, 40, 10, 10), new Scalar(255, 0, 0), -1);
        var red = new ColorClassDefinition { Name = "red", HueMin = 170, HueMax = 10, SaturationMin = 100, ValueMin = 100 };

        var result = ParticleAnalysis.AnalyzeBgr(image, [red]);

        var particles = result.Classes.Single().Particles.OrderBy(particle => particle.Centroid.X).ToList();
        Assert.Equal(2, particles.Count);
        // A square covering pixels 10 to 19 has its centroid at their mean, 14.5, on each axis.
        Assert.Equal(new PointFloat(14.5f, 14.5f), particles[0].Centroid);
        Assert.Equal(new SizeInt(10, 10), particles[1].BoundingBoxSize);
        Assert.Equal(new PointInt(50, 30), particles[1].BoundingBoxOrigin);
    }
}
