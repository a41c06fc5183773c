/*
 * Tests the schema model. A schema must round-trip through serializer and deserializer, with
 * kebab-case enum names and null fields omitted. The hash must depend only on the set of metric
 * ids, and metrics must fill missing fields from their parent chain.
 */
using System.Text;
using Schema.Extensions;

namespace Schema.Tests;

public sealed class SchemaTests
{
    /// <summary>
    /// Builds a decimal metric in the "colour" category, where only the fields that inheritance
    /// fills vary.
    /// </summary>
    private static Metric M(string id, string? parent = null, string? unit = null, int? decimals = null, Dictionary<string, string>? names = null)
        => new(id, "colour", names ?? [], DataTypes.Decimal, Parent: parent, Unit: unit, DecimalPlaces: decimals);

    [Fact]
    public async Task SerializeThenDeserializeKeepsEveryFieldWithEnumWireNames()
    {
        var schema = new Schema("colour", "2.1", [
            new Metric("L", "colour", new() { ["en"] = "Lightness" }, DataTypes.DecimalArray,
                Unit: "nm", DecimalPlaces: 2, StandardCompliance: ["ISO 11664-4"], DisplayMode: DisplayMode.CalculatedHidden),
        ]);

        var json = SchemaSerializer.Serialize(schema);

        // Enums travel as kebab-case strings, and a null Parent is left out of the JSON entirely.
        Assert.Contains("\"dataType\": \"decimal-array\"", json);
        Assert.Contains("\"displayMode\": \"calculated-hidden\"", json);
        Assert.DoesNotContain("parent", json);
        // The string overload and the stream overload are held to the same expectations.
        foreach (var read in new[] { SchemaDeserializer.Deserialize(json), await SchemaDeserializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(json))) })
        {
            Assert.Equal(("colour", "2.1"), (read.Name, read.Version));
            var metric = Assert.Single(read.Metrics);
            // Record equality compares the dictionary and the array by reference, so both are
            // taken from the read metric here and checked by content below.
            Assert.Equal(schema.Metrics[0] with { Names = metric.Names, StandardCompliance = metric.StandardCompliance }, metric);
            Assert.Equal("Lightness", metric.Names["en"]);
            Assert.Equal(["ISO 11664-4"], metric.StandardCompliance);
            // GetMetric hands back the same instance that Metrics holds.
            Assert.Same(metric, read.Metrics.GetMetric("L"));
        }
        // An unknown data-type name makes deserialization throw.
        Assert.Throws<System.Text.Json.JsonException>(() => SchemaDeserializer.Deserialize(json.Replace("decimal-array", "float")));
    }

    [Fact]
    public void HashDependsOnlyOnTheSetOfIds()
    {
        // The hash ignores order and duplicates but is case-sensitive; 64 hex digits are 256 bits.
        var hash = SchemaHash.Compute(["b", "a"]);

        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.Equal(hash, SchemaHash.Compute(["a", "b", "a"]));
        Assert.NotEqual(hash, SchemaHash.Compute(["a", "B"]));
    }

    [Fact]
    public void InheritanceFillsFromNearestAncestorAndStopsOnCycles()
    {
        // The rows cover a chain a→b→c, a two-member cycle x↔y and a parent that does not exist.
        var resolved = MetricInheritance.Resolved([
            M("a", parent: "b"),
            M("b", parent: "c", unit: "mm"),
            M("c", unit: "m", decimals: 3, names: new() { ["en"] = "C" }),
            M("x", parent: "y", unit: "x"),
            M("y", parent: "x", decimals: 1),
            M("o", parent: "missing"),
        ]);

        Assert.Equal(["a", "b", "c", "x", "y", "o"], resolved.Select(m => m.MetricId));
        // a takes its unit from b, the nearest ancestor, but its decimals and names from c, and it
        // keeps its own Parent.
        Assert.Equal(("mm", 3, "C", "b"), (resolved[0].Unit, resolved[0].DecimalPlaces, resolved[0].Names["en"], resolved[0].Parent));
        // In the cycle each side gains only what the other set, and resolution stops instead of
        // looping.
        Assert.Equal(("x", 1), (resolved[3].Unit, resolved[3].DecimalPlaces));
        Assert.Equal(("x", 1), (resolved[4].Unit, resolved[4].DecimalPlaces));
        Assert.Null(resolved[5].Unit);
    }
}
