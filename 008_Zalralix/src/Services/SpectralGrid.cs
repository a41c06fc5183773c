using System.Text.Json.Serialization;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>A grid of equal patches - 9x12 by default, or a named shape.</summary>
public sealed record GridSettings
{
    public int Rows { get; init; } = 9;
    public int Columns { get; init; } = 12;

    /// <summary>Patch side as a share of the cell's spacing: 0.5 - patches far enough apart not to touch.</summary>
    public double PatchShare { get; init; } = 0.5;

    [JsonConverter(typeof(JsonStringEnumConverter<GridShape>))]
    public GridShape Shape { get; init; } = GridShape.Square;

    [JsonConverter(typeof(JsonStringEnumConverter<GridNaming>))]
    public GridNaming Naming { get; init; } = GridNaming.RowLetterColumnNumber;

    /// <summary>Spectral difference above which neighbours are flagged.</summary>
    public double SpreadWarning { get; init; } = 2.0;
}

/// <summary>One named patch - the row and column it lands in, its position and its size.</summary>
public sealed record GridPatch(string Name, int Row, int Column, double X, double Y, double Side,
                               GridShape Shape = GridShape.Square);

/// <summary>Patches in scan order - row A across, then row B - or the problem and the patch that failed.</summary>
public sealed record GridResult(GridProblem Problem, IReadOnlyList<GridPatch> Patches, string? Patch = null)
{
    public bool Ok => Problem == GridProblem.None;
}

/// <summary>Maps the unit square onto the marked corners - keystone and all - so every patch lands inside its
/// own cell.</summary>
public sealed class Homography
{
    private readonly double _a, _b, _c, _d, _e, _f, _g, _h;

    private Homography(double a, double b, double c, double d, double e, double f, double g, double h)
    {
        _a = a; _b = b; _c = c; _d = d; _e = e; _f = f; _g = g; _h = h;
    }

    /// <summary>The transform from the square's four corners to the four marked on the card - or nothing when
    /// they are collinear and there is no transform to take.</summary>
    public static Homography? FromUnitSquare((double x, double y) p0, (double x, double y) p1,
                                             (double x, double y) p2, (double x, double y) p3)
    {
        // dx and dy are zero for a parallelogram, which gives g = h = 0 and an affine map with no
        // keystone.
        var dx = p0.x - p1.x + p2.x - p3.x;
        var dy = p0.y - p1.y + p2.y - p3.y;
        var dx1 = p1.x - p2.x;
        var dx2 = p3.x - p2.x;
        var dy1 = p1.y - p2.y;
        var dy2 = p3.y - p2.y;
        var determinant = dx1 * dy2 - dx2 * dy1;

        // Zero here means the sides at p2 are parallel or degenerate, so the perspective terms
        // cannot be solved.
        if (Math.Abs(determinant) < 1e-12)
        {
            return null;
        }

        var g = (dx * dy2 - dx2 * dy) / determinant;
        var h = (dx1 * dy - dx * dy1) / determinant;

        // The square's corners (0,0), (1,0), (1,1), (0,1) map onto p0, p1, p2, p3 in that order,
        // so the corners must be passed top-left, top-right, bottom-right, bottom-left.
        return new Homography(
            a: p1.x - p0.x + g * p1.x,
            b: p3.x - p0.x + h * p3.x,
            c: p0.x,
            d: p1.y - p0.y + g * p1.y,
            e: p3.y - p0.y + h * p3.y,
            f: p0.y,
            g: g,
            h: h);
    }

    public (double x, double y) Map(double u, double v)
    {
        // w can reach zero only for points beyond the horizon of the transform; corners that pass
        // CheckCorners keep the unit square clear of it.
        var w = _g * u + _h * v + 1;
        return ((_a * u + _b * v + _c) / w, (_d * u + _e * v + _f) / w);
    }
}

/// <summary>The grid placer: check the four marked corners, map the grid onto them, and lay every patch out
/// in scan order - row A across, then row B.</summary>
public static class SpectralGrid
{
    /// <summary>The cross the cross product must clear to count as turning at all - float noise is not a corner.</summary>
    private const double CollinearTolerance = 0.001;

    /// <summary>The four markers told apart. The cross product measures the turn at each corner, so three
    /// corners in a line are caught as collinear: a line has no area and no grid.</summary>
    public static GridProblem CheckCorners(IReadOnlyList<(double x, double y)> corners)
    {
        if (corners.Count != 4)
        {
            return GridProblem.CornersCollinear;
        }

        var clockwise = 0;
        var counter = 0;

        for (var index = 0; index < 4; index++)
        {
            var previous = corners[index];
            var current = corners[(index + 1) % 4];
            var next = corners[(index + 2) % 4];

            var a = (x: current.x - previous.x, y: current.y - previous.y);
            var b = (x: next.x - current.x, y: next.y - current.y);

            var area = Math.Sqrt(a.x * a.x + a.y * a.y) * Math.Sqrt(b.x * b.x + b.y * b.y);
            var turn = a.x * b.y - a.y * b.x;

            // The tolerance scales with the two edge lengths, so it compares the sine of the turn
            // angle, about 0.001, rather than a raw area that would depend on image size.
            if (area <= 0 || Math.Abs(turn) <= CollinearTolerance * area)
            {
                return GridProblem.CornersCollinear;
            }

            // In image coordinates y grows downward, so a positive cross product is a clockwise
            // turn on screen: top-left, top-right, bottom-right, bottom-left.
            if (turn > 0) clockwise++; else counter++;
        }

        // All four turns the other way means a consistent shape entered in reverse, kept apart
        // from a mixed set, which is a bowtie or a dent.
        if (counter == 4)
        {
            return GridProblem.WrongOrder;
        }

        return clockwise == 4 ? GridProblem.None : GridProblem.NotConvex;
    }

    /// <summary>The corners that do not belong where they were put - off their quarter of the card, whichever
    /// way round they were entered. Empty when the placement stands.</summary>
    /// <remarks>Each corner must lie in its own quarter of the card, measured from the centre of all four;
    /// a corner in its opposite quarter is the swap.</remarks>
    public static IReadOnlyList<int> MisplacedCorners(IReadOnlyList<(double x, double y)> corners)
    {
        if (corners.Count != 4)
        {
            return Array.Empty<int>();
        }

        // The centre is the mean of the four corners. A corner lying exactly on a centre line
        // counts as west or north, because the comparisons are strict.
        var centre = (x: corners.Average(corner => corner.x), y: corners.Average(corner => corner.y));

        (bool east, bool south)[] quarters =
        {
            (false, false),   // top-left
            (true, false),    // top-right
            (true, true),     // bottom-right
            (false, true)     // bottom-left
        };

        // Indexes come back in corner order, so two swapped corners both appear in the list.
        return Enumerable.Range(0, 4)
                         .Where(index => (corners[index].x > centre.x) != quarters[index].east
                                      || (corners[index].y > centre.y) != quarters[index].south)
                         .ToList();
    }

    /// <summary>Lays the grid over the corners - the homography of the selected marks, every patch its own work.</summary>
    public static GridResult Place(IReadOnlyList<(double x, double y)> corners, GridSettings settings,
                                   (double width, double height) image)
    {
        // At least two rows and two columns are needed, because the outer patch centres sit on the
        // corners themselves: the spacing is 1 / (count - 1).
        if (settings.Rows < 2 || settings.Columns < 2)
        {
            return new GridResult(GridProblem.TooFewCells, Array.Empty<GridPatch>());
        }

        var geometry = CheckCorners(corners);

        if (geometry != GridProblem.None)
        {
            return new GridResult(geometry, Array.Empty<GridPatch>());
        }

        var homography = Homography.FromUnitSquare(corners[0], corners[1], corners[2], corners[3]);

        if (homography is null)
        {
            return new GridResult(GridProblem.CornersCollinear, Array.Empty<GridPatch>());
        }

        // The share is clamped to [0.05, 1.0]; at 1.0 a square patch fills the narrower cell span
        // exactly, and keystone can then push a corner outside the cell.
        var share = Math.Clamp(settings.PatchShare, 0.05, 1.0);
        // With 12 columns, u = 1/11 and column 11 is centred at u = 1, on the right-hand marks.
        // The outer half-cells therefore reach past the marked quadrilateral.
        var u = 1.0 / (settings.Columns - 1);
        var v = 1.0 / (settings.Rows - 1);
        var patches = new List<GridPatch>(settings.Rows * settings.Columns);

        for (var row = 0; row < settings.Rows; row++)
        {
            for (var column = 0; column < settings.Columns; column++)
            {
                var centreU = column * u;
                var centreV = row * v;
                var centre = homography.Map(centreU, centreV);

                (double x, double y)[] cell =
                {
                    homography.Map(centreU - u / 2, centreV - v / 2),
                    homography.Map(centreU + u / 2, centreV - v / 2),
                    homography.Map(centreU + u / 2, centreV + v / 2),
                    homography.Map(centreU - u / 2, centreV + v / 2)
                };

                var across = Distance(homography.Map(centreU - u / 2, centreV), homography.Map(centreU + u / 2, centreV));
                var down = Distance(homography.Map(centreU, centreV - v / 2), homography.Map(centreU, centreV + v / 2));
                // The side is measured through the patch centre in both directions, and the
                // shorter span is used, so the patch stays square on the image even where
                // perspective stretches the cell.
                var side = share * Math.Min(across, down);

                var name = Name(settings.Naming, row, column, settings.Columns);

                var patch = new GridPatch(name, row, column,
                                          X: centre.x - side / 2, Y: centre.y - side / 2, Side: side,
                                          Shape: settings.Shape);

                // A patch that strays into its neighbour is ambiguous; one that strays off the image would crop.
                // Both are answered up front, naming the patch.
                if (!(patch.Shape == GridShape.Circle
                    ? CircleInside(patch, cell)
                    : SquareInside(patch, cell)))
                {
                    // The first failing patch ends placement, and no partial grid is returned.
                    return new GridResult(GridProblem.PatchOutsideCell, Array.Empty<GridPatch>(), Patch: name);
                }

                // The image check comes after the cell check, so a patch failing both is reported
                // as outside its cell.
                if (patch.X < 0 || patch.Y < 0 || patch.X + side > image.width || patch.Y + side > image.height)
                {
                    return new GridResult(GridProblem.PatchOutsideImage, Array.Empty<GridPatch>(), Patch: name);
                }

                patches.Add(patch);
            }
        }

        return new GridResult(GridProblem.None, patches);
    }

    /// <summary>The patches as measurement regions, each its own colour and named after its patch.</summary>
    public static List<StoredSpectralRoi> Regions(IEnumerable<GridPatch> patches, string measurementId, int firstColour)
    {
        // The index counts across the whole sequence, so colours cycle from firstColour and wrap
        // at the palette length.
        return patches.Select((patch, index) => new StoredSpectralRoi
        {
            Id = Guid.NewGuid().ToString("N"),
            MeasurementId = measurementId,
            Name = patch.Name,
            Shape = patch.Shape == GridShape.Circle ? "Ellipse" : "Rectangle",
            X = patch.X,
            Y = patch.Y,
            Width = patch.Side,
            Height = patch.Side,
            Colour = SpectralRois.Colours[(firstColour + index) % SpectralRois.Colours.Length]
        })
        .ToList();
    }

    /// <summary>A to Z, then AA, AB ... - so an index past 26 does not spill into a character that is not
    /// a letter.</summary>
    public static string Name(GridNaming naming, int row, int column, int columns) => naming switch
    {
        GridNaming.ColumnLetterRowNumber => $"{Letters(column)}{row + 1}",
        GridNaming.Sequential => $"{row * columns + column + 1}",
        _ => $"{Letters(row)}{column + 1}"
    };

    public static string Letters(int index)
    {
        var text = "";

        // This is bijective base 26: index 0 gives "A", 25 gives "Z", 26 gives "AA" and 27 gives
        // "AB". A negative index yields an empty string.
        for (var remaining = index + 1; remaining > 0; remaining = (remaining - 1) / 26)
        {
            var character = (char)('A' + (remaining - 1) % 26);
            text = character + text;
        }

        return text;
    }

    private static double Distance((double x, double y) a, (double x, double y) b) =>
        Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    private static bool SquareInside(GridPatch patch, IReadOnlyList<(double x, double y)> cell)
    {
        // A square patch can stray off the side between its corners - all four must be inside the cell.
        return (new[]
        {
            (x: patch.X, y: patch.Y),
            (x: patch.X + patch.Side, y: patch.Y),
            (x: patch.X + patch.Side, y: patch.Y + patch.Side),
            (x: patch.X, y: patch.Y + patch.Side)
        }).All(point => InsideConvex(cell, point));
    }

    private static bool CircleInside(GridPatch patch, IReadOnlyList<(double x, double y)> cell)
    {
        var radius = patch.Side / 2;
        var centre = (x: patch.X + radius, y: patch.Y + radius);

        if (!InsideConvex(cell, centre))
        {
            return false;
        }

        for (var index = 0; index < cell.Count; index++)
        {
            var a = cell[index];
            var b = cell[(index + 1) % cell.Count];
            var length = Distance(a, b);
            var cross = (b.x - a.x) * (centre.y - a.y) - (b.y - a.y) * (centre.x - a.x);

            // The centre must stand at least the circle's own radius away from every edge.
            if (length <= 0 || Math.Abs(cross) / length < radius - 1e-9)
            {
                return false;
            }
        }

        return true;
    }

    private static bool InsideConvex(IReadOnlyList<(double x, double y)> polygon, (double x, double y) point)
    {
        var sign = 0;

        for (var index = 0; index < polygon.Count; index++)
        {
            var a = polygon[index];
            var b = polygon[(index + 1) % polygon.Count];
            var cross = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);

            // A point on or very near an edge line does not decide the side, so boundary points
            // count as inside.
            if (Math.Abs(cross) < 1e-9)
            {
                continue;
            }

            var direction = cross > 0 ? 1 : -1;

            // The first non-zero side sets the expected sign, so the test works for either winding
            // of the polygon.
            if (sign == 0)
            {
                sign = direction;
            }
            else if (sign != direction)
            {
                return false;
            }
        }

        return true;
    }
}
