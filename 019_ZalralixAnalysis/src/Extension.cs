/*
 * Declares the contract an analysis extension implements and the records that describe it and its
 * settings. A setting reads its value from a configuration's JSON text by parsing it, checking the
 * node with Fits against the setting's kind, choices and bounds, and falling back to Default. With
 * writes a value the other way: it produces a new configuration with one key replaced, leaving the
 * given one untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Analysis;

public interface IAnalysisExtension
{
    ExtensionInfo Info { get; }

    /// <summary>
    /// With this default, looking up any key finds nothing, so each setting's Value returns its own
    /// Default.
    /// </summary>
    string DefaultConfiguration => "{}";

    IReadOnlyList<ExtensionSetting> Settings => Array.Empty<ExtensionSetting>();

    int AlgorithmVersion { get; }

    IReadOnlyList<ExtensionGroup> Declare(ExtensionBundle bundle, ExtensionConfiguration configuration);

    Task<IReadOnlyDictionary<string, object?>> Compute(ExtensionInput input, CancellationToken cancellationToken);
}

public sealed record ExtensionInfo
{
    required public string Id { get; init; }

    required public IReadOnlyDictionary<string, string> Names { get; init; }

    /// <summary>
    /// Descriptions and DependsOn start empty rather than null, so callers can enumerate them
    /// without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Descriptions { get; init; } =
        new Dictionary<string, string>();

    required public string Category { get; init; }

    required public string MetricIdPrefix { get; init; }

    public string? Standard { get; init; }

    public string? LicenceFeatureId { get; init; }

    public bool ActiveByDefault { get; init; }

    /// <summary>
    /// Unless set, Execution holds the enum's zero value.
    /// </summary>
    public ExtensionExecution Execution { get; init; }

    public IReadOnlyList<string> DependsOn { get; init; } =
        Array.Empty<string>();
}

/// <summary>
/// Value is the string that Fits compares a Choice or MultiChoice node against; Names is not used
/// for matching.
/// </summary>
public sealed record ExtensionSettingOption(
    string Value,
    IReadOnlyDictionary<string, string> Names);

// Minimum/Maximum are optional bounds on a Number setting.
public sealed record ExtensionSetting(
    string Key,
    IReadOnlyDictionary<string, string> Names,
    ExtensionSettingKind Kind,
    JsonNode? Default,
    IReadOnlyList<ExtensionSettingOption>? Options = null,
    IReadOnlyDictionary<string, string>? Descriptions = null,
    double? Minimum = null,
    double? Maximum = null,
    (string Setting, string Value)? Visible = null)
{
    /// <summary>
    /// Never null, so Fits can call Any even on a setting declared without options.
    /// </summary>
    public IReadOnlyList<ExtensionSettingOption> Choices => Options ?? Array.Empty<ExtensionSettingOption>();

    // The value in `configuration`, or the default when unset or malformed.
    public JsonNode? Value(ExtensionConfiguration configuration) =>
        (JsonNode.Parse(configuration.Json)?[Key]) is { } node && Fits(node)
            ? node.DeepClone()
            : Default?.DeepClone();

    // Whether `node` is a valid value for the setting. A number outside its
    // minimum/maximum does not fit, so Value falls back to the default.
    public bool Fits(JsonNode? node) => Kind switch
    {
        ExtensionSettingKind.Choice =>
            node is JsonValue choice && choice.TryGetValue<string>(out var value) &&
                Choices.Any(option => option.Value == value),
        ExtensionSettingKind.MultiChoice =>
            node is JsonArray selected && selected.Count > 0 && selected.All(item =>
                item is JsonValue choice && choice.TryGetValue<string>(out var value) &&
                    Choices.Any(option => option.Value == value)),
        ExtensionSettingKind.Number =>
            node is JsonValue number && Number(number) is { } numeric &&
                (Minimum is not { } lower || numeric >= lower) &&
                (Maximum is not { } upper || numeric <= upper),
        _ => node is JsonValue toggle && toggle.TryGetValue<bool>(out _)
    };

    /// <summary>
    /// Fits reads numbers through AsNumber, so a Number setting also accepts numeric text.
    /// </summary>
    private static double? Number(JsonValue value) => AsNumber(value);

    // A value may arrive as a JSON number or as text.
    public static double? AsNumber(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }
        // The first type that reads successfully wins; decimal is narrowed to double.
        if (value.TryGetValue<double>(out var number))
        {
            return number;
        }
        if (value.TryGetValue<int>(out var integer))
        {
            return integer;
        }
        if (value.TryGetValue<long>(out var whole))
        {
            return whole;
        }
        if (value.TryGetValue<decimal>(out var precise))
        {
            return (double)precise;
        }
        // Text is parsed with invariant culture, so "1.5" gives 1.5 and "1e3" gives 1000, while
        // "1,5" fails and the result is null.
        return value.TryGetValue<string>(out var text) &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
    }

    // The numeric value in `configuration`, or the default when unset or malformed.
    public double Number(ExtensionConfiguration configuration) =>
        AsNumber(Value(configuration)) ?? AsNumber(Default) ?? 0;

    // A configuration with this setting set to `value`, keeping the other keys;
    // unchanged when `value` does not fit.
    public ExtensionConfiguration With(ExtensionConfiguration configuration, JsonNode? value)
    {
        // Fits rejects null for every kind, so a null value leaves the configuration unchanged,
        // and the null-forgiving operator below cannot see null.
        if (!Fits(value))
        {
            return configuration;
        }
        // JSON that does not parse to an object, such as "[]" or "null", is replaced by an empty
        // object, so only this key survives.
        var root = JsonNode.Parse(configuration.Json) as JsonObject ?? new JsonObject();
        // The node is cloned because a JsonNode can have only one parent; assigning the caller's
        // node directly would throw if it already had one.
        root[Key] = value!.DeepClone();
        return new ExtensionConfiguration(root.ToJsonString());
    }
}

/// <summary>
/// Record equality compares the two array references, not their elements.
/// </summary>
public sealed record Spectrum(double[] Wavelengths, double[] Reflectance);
