using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.Intents;

/// <summary>What the runner reports, written to the application log</summary>
public sealed class RLogIntentLog : IIntentLog
{
    /// <summary>
    /// Only Failed lines are raised above Info; blocked and cancelled intents log at Info like
    /// successes.
    /// </summary>
    public void Finished(IntentResult result, IIntent intent, IntentStart start, string? parentId, TimeSpan elapsed)
    {
        var line = IntentFormat.Line(result, intent, start, parentId, elapsed);

        // A failed intent's exception is logged with it, so the record says what went wrong
        if (result.Outcome == IntentOutcome.Failed)
        {
            // A failure with no exception, such as one carrying only a reason, is logged as a
            // warning.
            if (result.Error is { } error)
            {
                RLog.Error(error, "{Line}", line);
            }
            else
            {
                RLog.Warning("{Line}", line);
            }

            return;
        }

        RLog.Info("{Line}", line);
    }

    /// <summary>
    /// Steps are accepted but not written, so Step calls cost nothing in this log.
    /// </summary>
    public void Step(IntentContext context, string description)
    {
    }

    public void Duplicate(IIntent intent, IntentStart start, string requestId) => RLog.Info(
        "[intent] {Intent} request {RequestId} repeated by {Origin}; returning the first result",
        IntentFormat.Describe(intent), requestId, start.Origin);
}

/// <summary>Renders an intent the way the runner logs it</summary>
/// <remarks>Works from the intent itself rather than from a handler.</remarks>
public static class IntentFormat
{
    /// <summary>
    /// camelCase names and dropped nulls make logged arguments match the JSON the model sends.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // Keeps a log line readable when an argument is large
    private const int MaxArgumentsLength = 160;

    /// <summary>The intent's wire name and its arguments as JSON, <c>LoadSounding {"imageForensicsId":12}</c></summary>
    /// <remarks>The argument half is omitted when there is nothing to say, so an intent without arguments reads as a bare name</remarks>
    public static string Describe(IIntent intent)
    {
        // The name comes from the runtime type, so a derived intent logs under its own descriptor
        // name.
        var name = IntentDescriptor.Of(intent.GetType()).Name;

        var json = JsonSerializer.Serialize(intent, intent.GetType(), Options);
        // Cut to 160 characters plus "...", so a long argument list gives at most 163 characters,
        // and the result may not be valid JSON.
        if (json.Length > MaxArgumentsLength)
        {
            json = json[..MaxArgumentsLength] + "...";
        }

        // An intent whose properties are all null serializes to "{}" and logs as its bare name.
        return json == "{}" ? name : $"{name} {json}";
    }

    /// <summary>The intent's public properties as <c>label: value</c> lines, leaving out null and empty values</summary>
    /// <remarks><paramref name="translate"/> runs over every label and over boolean values.
    /// Boolean properties read as "Yes"/"No" rather than True/False.</remarks>
    public static IReadOnlyList<string> Arguments(IIntent intent, Func<string, string>? translate = null) => intent.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
        .Select(property => (property.Name, Value: property.GetValue(intent)))
        .Where(argument => argument.Value is not (null or ""))
        .Select(argument => (translate ?? ((label) => label))(Label(argument.Name)) + ": " + (argument.Value is bool flag ? (translate ?? ((label) => label))(flag ? "Yes" : "No") : Text(argument.Value)))
        .ToList();

    /// <summary>A property name read as words, <c>ImageForensicsId</c> becoming <c>Image forensics id</c></summary>
    public static string Label(string propertyName) => Regex.Replace(propertyName, "(?<=[a-z0-9])([A-Z])", match => " " + match.Value.ToLowerInvariant());

    /// <summary>
    /// Numbers use the invariant culture so log text does not change with the machine's locale.
    /// </summary>
    private static string Text(object value) => value switch
    {
        string text => text,
        // A map reads as its entries, <c>key = value, key = value</c>
        System.Collections.IDictionary map => string.Join(", ", map.Keys.Cast<object>().Select(key => $"{key} = {Text(map[key] ?? "")}")),
        System.Collections.IEnumerable values => string.Join(", ", values.Cast<object>()),
        IFormattable number => number.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>One line describing an intent's origin, outcome and how long it took</summary>
    /// <remarks>The id is followed by the parent's id when there is one, then the intent, its origin and scope, its outcome and the elapsed milliseconds</remarks>
    public static string Line(IntentResult result, IIntent intent, IntentStart start, string? parentId, TimeSpan elapsed)
    {
        // "7<3" reads as intent 7 run inside intent 3.
        var lineage = parentId is null ? result.Id : $"{result.Id}<{parentId}";
        // A start marked IsBack adds " back", e.g. "user back@main" for a user origin in scope
        // main.
        var path = $"{start.Origin.ToString().ToLowerInvariant()}{(start.IsBack ? " back" : string.Empty)}@{start.Scope}";
        var outcome = result.Outcome.ToString().ToLowerInvariant();
        var why = string.IsNullOrEmpty(result.Reason) ? string.Empty : $": {result.Reason}";

        // Elapsed is rounded to whole milliseconds, so 12.6 ms prints as 13 ms.
        return $"[intent {lineage}] {Describe(intent)} {path} -> {outcome}{why} ({elapsed.TotalMilliseconds:0} ms)";
    }
}
