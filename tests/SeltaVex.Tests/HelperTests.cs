/*
 * Covers three helpers: expression filters built from a property name, an operation and values;
 * version strings for an assembly and for the running app; and the RLog file logger. Filter
 * compiles the built predicate over three sample items and returns the names that match, in item
 * order.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Version;

namespace SeltaVex.Tests;

public class HelperTests
{
    public sealed record Item(string Name, int Age, DateTime? Seen);

    private static readonly Item[] Items =
    [
        new("alpha", 20, null),
        new("beta", 30, new DateTime(2024, 1, 1)),
        new("alpine", 40, new DateTime(2025, 1, 1)),
    ];

    private static string[] Filter(string property, ExpressionStringOperations operation, params object?[] values)
    {
        var parameter = Expression.Parameter(typeof(Item), "m");
        var body = ExpressionHelper.CreateOperationExpression<Item>(property, operation, values);
        // the body is built over its own parameter "m"; rebind it to ours
        var lambda = Expression.Lambda<Func<Item, bool>>(new Rebinder(parameter).Visit(body), parameter).Compile();
        // Results follow the order of Items, so the expected arrays list names in that order.
        return Items.Where(lambda).Select(i => i.Name).ToArray();
    }

    private sealed class Rebinder(ParameterExpression parameter) : ExpressionVisitor
    {
        /// <summary>
        /// Every parameter node is replaced, whatever its name, because the built body uses a
        /// single parameter.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) => parameter;
    }

    [Fact]
    public void ExpressionFilters_SelectTheMatchingItems()
    {
        Assert.Equal(["alpine"], Filter("Age", ExpressionStringOperations.GreaterThan, 30));
        Assert.Equal(["beta", "alpine"], Filter("Age", ExpressionStringOperations.GreaterThanOrEqual, 30));
        Assert.Equal(["alpha", "beta"], Filter("Age", ExpressionStringOperations.LessThanOrEqual, 30));
        Assert.Equal(["alpha", "alpine"], Filter("Name", ExpressionStringOperations.StartsWith, "alp"));
        Assert.Equal(["beta"], Filter("Name", ExpressionStringOperations.NotStartsWith, "alp"));
        // With several values, Equals matches any one of them.
        Assert.Equal(["alpha", "beta"], Filter("Age", ExpressionStringOperations.Equals, 20, 30));
        // The nullable Seen compares with a plain DateTime, and alpha's null does not match.
        Assert.Equal(["alpine"], Filter("Seen", ExpressionStringOperations.GreaterThan, new DateTime(2024, 6, 1)));
        // A long given for an int property makes the helper throw instead of converting it.
        Assert.Throws<InvalidOperationException>(() => Filter("Age", ExpressionStringOperations.Equals, 30L));
    }

    [Fact]
    public void VersionString_KeepsThreeSegmentsAndBuildMetadata()
    {
        // The test assembly's version must come out as three segments plus build metadata after
        // "+".
        Assert.Equal("2.4.1+884692e", AppHelpers.GetCurrentVersion(typeof(HelperTests).Assembly));
        Assert.Matches(@"^\d+\.\d+\.\d+(\+.+)?$", new VersionService().GetCurrentVersion());
    }

    [Fact]
    public void RLog_WritesLevelTaggedLinesToItsFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "seltavex-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Debug lies below the minimum level here, so that line must not reach the file.
            RLog.Initialize(new RLogOptions { UseConsole = false, UseFile = true, LogPath = folder, LogFilename = "test.log" });
            RLog.Debug("hidden below the minimum level");
            RLog.Info("Hello {Name}", "world");
            RLog.Error(new InvalidOperationException("boom"), "Failed {Step}", 3);
            // Closing before the read flushes the file and releases it.
            RLog.Close();

            Assert.Equal(Path.Combine(folder, "test.log"), RLog.LogFilename);
            var lines = File.ReadAllLines(RLog.LogFilename!);
            // Each line has the form "[HH:mm:ss LVL] message" with placeholders filled in, and the
            // exception text follows on later lines.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d INF\] Hello world$", lines[0]);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d ERR\] Failed 3$", lines[1]);
            Assert.Contains(lines, l => l.Contains("InvalidOperationException: boom"));
            Assert.DoesNotContain(lines, l => l.Contains("hidden"));
        }
        finally
        {
            // The folder is removed even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }
}
