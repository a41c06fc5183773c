using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using Zalralix.Services.Intents.Devices;

namespace Zalralix.Services.Intents.External;

/// <summary>
/// A link into the running program: <c>zalralix://intent/{action}?{argument}={value}&amp;v=1</c>.
/// It carries the same intents the assistant itself emits, written by the keyboard instead of by the model — so nothing
/// downstream knows or cares which of the two spoke. One action per link, on purpose: a shortcut runs what it names,
/// never a script of many steps. When the link is wrong the reason is returned written so someone can read it, with
/// the arguments the action actually knows offered in the place of the one it did not know.
/// </summary>
public sealed record DeepLink(string Name, JsonObject Arguments, string? RequestId)
{
    public const string Scheme = "zalralix";

    /// <summary>
    /// The form of the link itself, which grows when one can no longer be written without meaning to. Old links keep working
    /// as written, so a newer Zalralix serves them without being asked to. Notices and campaign messages built on links do
    /// not age that quietly, which is why a link may say which form it was written for and be refused when the Zalralix it
    /// reaches is older than that.
    /// </summary>
    public const int InterfaceVersion = 1;
    private const string VersionParameter = "v";
    private const string RequestIdParameter = "requestId";

    /// <summary>
    /// Only the scheme and its colon are checked here, so a malformed link is still claimed as one
    /// and Parse then turns it into a readable rejection rather than letting it pass as a file
    /// path.
    /// </summary>
    public static bool IsDeepLink(string text) => text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    public static DeepLink Parse(string text, IntentCatalog catalog)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"'{text}' is not an Zalralix link.");
        // The host must be exactly "intent"; a missing host gets its own message because
        // zalralix:action parses with an empty host.
        if (!uri.Host.Equals("intent", StringComparison.OrdinalIgnoreCase))
            throw new FormatException(uri.Host.Length == 0
                ? "The link names no action; Zalralix links look like zalralix://intent/<action>."
                : $"Zalralix links start with {Scheme}://intent/, not {Scheme}://{uri.Host}/.");

        var action = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        var descriptor = catalog.Find(action) ?? throw new FormatException($"Zalralix does not know the action '{action}'.");
        var query = HttpUtility.ParseQueryString(uri.Query);
        // A missing v is taken as the current form. A v that is not a number is refused along with
        // one that is higher, so 2 fails on an Zalralix whose InterfaceVersion is 1, while 0 or 1
        // pass.
        if (query[VersionParameter] is { } version
            && (!int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number > InterfaceVersion))
            throw new FormatException($"The link needs a newer Zalralix (interface version {version}, this Zalralix supports {InterfaceVersion}).");

        // Argument names come from the constructor with the most parameters; a record's positional
        // constructor normally has them all. First throws on a type that has no public
        // constructor.
        var parameters = descriptor.Type.GetConstructors().OrderByDescending(constructor => constructor.GetParameters().Length).First().GetParameters();
        var arguments = new JsonObject();
        foreach (var key in query.AllKeys.OfType<string>())
        {
            // v and requestId belong to the link itself and are never handed to the action,
            // whatever their case.
            if (key.Equals(VersionParameter, StringComparison.OrdinalIgnoreCase) || key.Equals(RequestIdParameter, StringComparison.OrdinalIgnoreCase))
                continue;
            var dot = key.IndexOf('.');
            // A dot only splits a key when the part before it names a dictionary argument, so
            // labels.site=A becomes labels: { site: A }. Any other dotted key falls through and is
            // matched whole.
            if (dot > 0)
            {
                var map = parameters.FirstOrDefault(candidate => string.Equals(candidate.Name, key[..dot], StringComparison.OrdinalIgnoreCase));
                if (map is not null && IntentSchema.IsDictionary(Nullable.GetUnderlyingType(map.ParameterType) ?? map.ParameterType))
                {
                    var entries = arguments[map.Name!] as JsonObject ?? new JsonObject();
                    // A repeated key keeps its last value, and a key given with no value becomes
                    // an empty string.
                    entries[key[(dot + 1)..]] = query.GetValues(key)?.LastOrDefault() ?? "";
                    arguments[map.Name!] = entries;
                    continue;
                }
            }
            var match = parameters.FirstOrDefault(candidate => string.Equals(candidate.Name, key, StringComparison.OrdinalIgnoreCase))
                        ?? throw new FormatException($"The action '{action}' has no argument '{key}'. Known: {string.Join(", ", parameters.Select(LinkName))}.");
            // Names are matched ignoring case but stored under the constructor's own spelling, so
            // deviceidentifier and DeviceIdentifier land on the same argument.
            arguments[match.Name!] = Convert(query.GetValues(key) ?? [], match);
        }
        return new DeepLink(descriptor.Name, arguments, query[RequestIdParameter]);
    }

    private static string LinkName(System.Reflection.ParameterInfo parameter) => JsonNamingPolicy.CamelCase.ConvertName(parameter.Name!);

    public IIntent CreateIntent(IntentCatalog catalog)
    {
        // The arguments are written out and read back so the catalog receives a JsonElement, the
        // same shape the assistant's intents arrive in.
        using var document = JsonDocument.Parse(Arguments.ToJsonString());
        return catalog.Create(Name, document.RootElement);
    }

    // A link carries strings, so each value is widened to what the action expects — a list split on the commas an ordinary
    // link already uses to say "these", a truth word read as bool. A value that does not fit the action is rejected here,
    // written down rather than handed over as something the action then trips over.
    private static JsonNode Convert(string[] values, System.Reflection.ParameterInfo parameter)
    {
        var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
        if (IntentSchema.IsDictionary(type))
            throw new FormatException($"'{LinkName(parameter)}' takes key/value pairs; write them as {LinkName(parameter)}.<key>=<value>.");
        // Any enumerable except string is a list. ids=a,b&ids=c gives ["a","b","c"]; empty entries
        // are dropped, so ids= gives an empty list.
        if (type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            return new JsonArray(values.SelectMany(value => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Select(item => (JsonNode)JsonValue.Create(item)!).ToArray());
        // A scalar given more than once takes its last value, and one given with no value is an
        // empty string, which the number and bool checks below then refuse.
        var value = values.LastOrDefault() ?? "";
        if (type == typeof(bool))
        {
            if (!bool.TryParse(value, out var flag))
                throw new FormatException($"'{LinkName(parameter)}' must be true or false.");
            return JsonValue.Create(flag);
        }
        if (type == typeof(int))
        {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                throw new FormatException($"'{LinkName(parameter)}' must be a whole number.");
            return JsonValue.Create(number);
        }
        if (type == typeof(double))
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new FormatException($"'{LinkName(parameter)}' must be a number.");
            return JsonValue.Create(number);
        }
        return JsonValue.Create(value)!;
    }
}
