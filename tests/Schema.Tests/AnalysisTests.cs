/*
 * Tests the analysis-extension configuration and settings types. Configuration JSON is compacted,
 * so equal content yields equal text and an equal hash, and unreadable JSON collapses to the empty
 * configuration. Settings accept a written value only when it fits their kind and range, and reads
 * fall back to the setting's default. A group check pins when an extension group counts as having
 * its inputs.
 */
using System.Text.Json.Nodes;
using Zalralix.Analysis;

namespace Schema.Tests;

public sealed class AnalysisTests
{
    /// <summary>
    /// The JSON key is "mode" while the property is Mode, so Read must bind names
    /// case-insensitively. The "default" value shows when nothing was bound.
    /// </summary>
    private sealed class Options { public string Mode { get; set; } = "default"; }

    [Fact]
    public void ConfigurationIsNormalizedSoEqualJsonHashesEqual()
    {
        var spaced = new ExtensionConfiguration("{ \"mode\" : \"d65\" }");

        Assert.Equal("{\"mode\":\"d65\"}", spaced.Json);
        Assert.Equal(new ExtensionConfiguration("{\"mode\":\"d65\"}").Hash, spaced.Hash);
        // Sixteen lowercase hex digits, that is 64 bits of hash.
        Assert.Matches("^[0-9a-f]{16}$", spaced.Hash);
        Assert.NotEqual(ExtensionConfiguration.Empty.Hash, spaced.Hash);
        Assert.Equal("d65", spaced.Read<Options>().Mode);
        // Malformed JSON equals Empty rather than throwing.
        Assert.Equal(ExtensionConfiguration.Empty, new ExtensionConfiguration("{broken"));
        // Valid JSON that is not an object leaves Read with the type's defaults.
        Assert.Equal("default", new ExtensionConfiguration("[1]").Read<Options>().Mode);
    }

    [Fact]
    public void SettingsReadValidValuesAndFallBackToTheirDefault()
    {
        var names = new Dictionary<string, string> { ["en"] = "Angle" };
        var angle = new ExtensionSetting("angle", names, ExtensionSettingKind.Number, JsonValue.Create(10), Minimum: 2, Maximum: 60);
        var mode = new ExtensionSetting("mode", names, ExtensionSettingKind.Choice, JsonValue.Create("a"),
            [new ExtensionSettingOption("a", names), new ExtensionSettingOption("b", names)]);

        // The text "20.5" is accepted by a Number setting, so numeric strings are converted on
        // write.
        var configuration = angle.With(ExtensionConfiguration.Empty, JsonValue.Create("20.5"));
        configuration = mode.With(configuration, JsonValue.Create("b"));

        Assert.Equal(20.5, angle.Number(configuration));
        Assert.Equal("b", mode.Value(configuration)!.GetValue<string>());
        // 61 is above Maximum 60, and "c" is not a listed option, so each rejected write returns
        // the very same instance.
        Assert.Same(configuration, angle.With(configuration, JsonValue.Create(61)));
        Assert.Same(configuration, mode.With(configuration, JsonValue.Create("c")));
        // Stored values that break the rules are ignored on read too: 1 is below Minimum 2 and
        // true is not a string, so the defaults 10 and "a" come back.
        Assert.Equal(10, angle.Number(new ExtensionConfiguration("{\"angle\":1}")));
        Assert.Equal("a", mode.Value(new ExtensionConfiguration("{\"mode\":true}"))!.GetValue<string>());
    }

    [Fact]
    public void GroupNeedsAllInputsUnlessAnyInputIsSet()
    {
        // With only "L" present, a group needing both "L" and "a" lacks its inputs until AnyInput
        // is set. A group with no inputs reports false even when every lookup would succeed.
        var present = new HashSet<string> { "L" };
        var all = new ExtensionGroup("lab", ["L", "a"], []);

        Assert.False(all.HasInputs(present.Contains));
        Assert.True((all with { AnyInput = true }).HasInputs(present.Contains));
        Assert.False(new ExtensionGroup("none", [], [], true).HasInputs(_ => true));
    }
}
