using System.Linq;
using Schema;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// Resolves formula names to metric ids and back. Every metric id is exposed as a variable under
/// an alias derived from its display name — see <see cref="StoredName"/> and <see cref="Build"/>.
/// </summary>
public class MetricAliasMap
{
    /// <summary>
    /// The prefix of the storage form of a metric id that isn't a plain identifier.
    /// </summary>
    public const string EscapedIdPrefix = "m__";

    /// <summary>
    /// Names which can never be used as identifiers in a formula.
    /// </summary>
    public static readonly IReadOnlySet<string> ReservedNames = new HashSet<string>(StringComparer.Ordinal)
    {
        "value", "ref", "stats", "row", "true", "false", "null", "empty", "blank",
        "abs", "round", "sqrt", "floor", "ceil", "pow", "exp", "log", "log10", "min", "max",
        "if", "else", "end", "for", "while", "func", "do", "then", "with", "capture",
        "and", "or", "not",
        "math", "string", "array", "date", "timespan", "object", "regex", "html", "include",
    };

    private readonly Dictionary<string, string> _nameToMetricId;
    private readonly Dictionary<string, string> _metricIdToAlias;

    private MetricAliasMap(Dictionary<string, string> nameToMetricId, Dictionary<string, string> metricIdToAlias)
    {
        _nameToMetricId = nameToMetricId;
        _metricIdToAlias = metricIdToAlias;
    }

    /// <summary>
    /// Holds both stored ids and aliases, so one lookup accepts either form.
    /// </summary>
    public IReadOnlyDictionary<string, string> NameToMetricId => this._nameToMetricId;

    /// <summary>
    /// Only aliases are recorded here, so this returns the alias and never the stored id.
    /// </summary>
    public string? GetAlias(string metricId) => this._metricIdToAlias.GetValueOrDefault(metricId);

    public string? ResolveMetricId(string aliasOrId) => this._nameToMetricId.GetValueOrDefault(aliasOrId);

    // Two name spaces share this map
    //   - Raw metric ids (prefixed with m__ at entry if not an identifier or a keyword) - the storage form, and
    //   - aliases derived from metric names.

    /// <summary>
    /// The storage form of a metric id. Any id that isn't a plain identifier, is a reserved name
    /// or starts with <see cref="EscapedIdPrefix"/> is stored as the prefix followed by the
    /// lowercase hex of its UTF-8 bytes.
    /// </summary>
    public static string StoredName(string metricId)
    {
        // Ids that already start with the prefix are escaped too, so an escaped form can never
        // equal another metric's raw id.
        var needsEscaping = !IsIdentifier(metricId) || MetricAliasMap.ReservedNames.Contains(metricId) || metricId.StartsWith(EscapedIdPrefix, StringComparison.Ordinal);
        if (!needsEscaping)
        {
            return metricId;
        }

        // Hex of the UTF-8 bytes keeps the result a plain identifier for any id, including
        // non-ASCII ones.
        return EscapedIdPrefix + Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(metricId));
    }

    /// <summary>
    /// Build the alias map. A metric whose name sanitizes to nothing, is a keyword or collides with
    /// another name gets a fallback alias rather than being dropped — every metric stays
    /// referenceable from a formula. The stored metric ids are included as well, and are never
    /// shadowed by an alias.
    /// </summary>
    public static MetricAliasMap Build(IEnumerable<Metric> metrics)
    {
        var all = metrics.ToList();
        var nameToMetricId = new Dictionary<string, string>(StringComparer.Ordinal);
        var metricIdToAlias = new Dictionary<string, string>(StringComparer.Ordinal);

        // Accept both id forms as names from the start, so a metric's stored name can never be
        // shadowed by another metric's alias.
        foreach (var metric in all)
        {
            // Stored ids are registered before any alias is assigned, so the alias loop's
            // collision check steers every alias around them and a stored id always resolves to
            // its own metric.
            nameToMetricId[StoredName(metric.MetricId)] = metric.MetricId;
        }

        // Some metric types are more "real" than others - where values may be computed or derived -
        // this lets us prefer real values to computed ones, for any name clash
        foreach (var metric in all.OrderBy(metric => NamingRank(metric.DataType)))
        {
            // Falls back to the raw id when there is no en-US name; both still go through
            // Sanitize, so the alias is always a lowercase identifier.
            var baseName = Sanitize(metric.Names?.GetValueOrDefault("en-US") ?? metric.MetricId);
            var name = baseName;
            // Suffixes start at 2, so two metrics named "Temperature" become temperature and
            // temperature_2; a suffixed name that is itself taken or reserved moves on to _3, and
            // so on.
            for (var i = 2; ReservedNames.Contains(name) || nameToMetricId.ContainsKey(name); i++)
            {
                name = $"{baseName}_{i}";
            }
            nameToMetricId[name] = metric.MetricId;
            metricIdToAlias[metric.MetricId] = name;
        }

        return new MetricAliasMap(nameToMetricId, metricIdToAlias);
    }

    // Lower ranks claim their names first.
    private static int NamingRank(DataTypes dataType) => dataType switch
    {
        DataTypes.Integer or DataTypes.Decimal => 0,
        DataTypes.String or DataTypes.Boolean => 1,
        DataTypes.IntegerArray or DataTypes.DecimalArray or DataTypes.StringArray => 2,
        _ => 3,
    };

    public static bool IsIdentifier(string name)
    {
        // An empty string, or one starting with a digit, is not an identifier; after the first
        // character only ASCII letters, digits and underscores are allowed.
        if (name.Length == 0 || (!char.IsAsciiLetter(name[0]) && name[0] != '_'))
        {
            return false;
        }
        return name.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    }

    // Lowercase ASCII letters, digits and underscores only, underscores collapsed and trimmed.
    private static string Sanitize(string name)
    {
        var chars = new System.Text.StringBuilder(name.Length);
        var lastWasUnderscore = false;
        foreach (var character in name.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                chars.Append(character);
                lastWasUnderscore = false;
            }
            else if (chars.Length > 0 && !lastWasUnderscore)
            {
                chars.Append('_');
                lastWasUnderscore = true;
            }
        }

        // Trailing underscores are trimmed, so "Flow Rate (m3/h)" becomes flow_rate_m3_h.
        while (chars.Length > 0 && chars[^1] == '_')
        {
            chars.Length--;
        }
        // A name with no ASCII letters or digits still gets an alias here, and the suffix loop in
        // Build makes repeated fallbacks unique.
        if (chars.Length == 0)
        {
            return "metric";
        }
        // A leading underscore keeps a digit-first name such as "2nd pass" usable as an
        // identifier: _2nd_pass.
        if (char.IsAsciiDigit(chars[0]))
        {
            chars.Insert(0, '_');
        }
        return chars.ToString();
    }
}
