using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Jalsavo.SeltaVex.Helpers;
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
        return Items.Where(lambda).Select(i => i.Name).ToArray();
    }

    private sealed class Rebinder(ParameterExpression parameter) : ExpressionVisitor
    {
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
        Assert.Equal(["alpha", "beta"], Filter("Age", ExpressionStringOperations.Equals, 20, 30));
        Assert.Equal(["alpine"], Filter("Seen", ExpressionStringOperations.GreaterThan, new DateTime(2024, 6, 1)));
        Assert.Throws<InvalidOperationException>(() => Filter("Age", ExpressionStringOperations.Equals, 30L));
    }

    [Fact]
    public void VersionString_KeepsThreeSegmentsAndBuildMetadata()
    {
        Assert.Equal("2.4.1+884692e", AppHelpers.GetCurrentVersion(typeof(HelperTests).Assembly));
        Assert.Matches(@"^\d+\.\d+\.\d+(\+.+)?$", new VersionService().GetCurrentVersion());
    }
}
