namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A change in the measurement's history.
/// </summary>
/// <param name="At">
/// When the change happened (UTC).
/// </param>
/// <param name="By">
/// Who made the change.
/// </param>
/// <param name="BySubject">
/// The authenticated identity.
/// </param>
/// <param name="ByIssuer">
/// The identity issuer.
/// </param>
/// <param name="Field">
/// The changed field.
/// </param>
/// <param name="Old">
/// Its previous value; null if none.
/// </param>
/// <param name="New">
/// Its new value; null if cleared.
/// </param>
public sealed record ProvenanceChange(DateTime At, string By, string BySubject, string ByIssuer, string Field, string? Old, string? New);

/// <summary>
/// The provenance fields of a measurement: who created it, who imported it
/// and who changed it when, plus the measurement's history. They live in
/// the compact measurement itself, in
/// <see cref="CompactMeasurement.Meta">Meta</see> and
/// <see cref="CompactMeasurement.Data">Data</see>, so they travel wherever
/// the measurement does.
/// </summary>
/// <remarks>
/// The <c>Meta_*By</c> and <c>Meta_*At</c> fields are shown to the user.
/// The rest are system fields: the <c>Prov_*</c> fields carry the ids
/// behind the names, and
/// <see cref="CompactMeasurement.History">History</see> accumulates the
/// changes.
/// </remarks>
public static class ProvenanceFields
{
    /// <summary>
    /// The fields a user sees (their names are on the metrics).
    /// </summary>
    private static readonly string[] VisibleFields =
    [
        CreatedBy, CreatedAt, ImportedBy, ImportedAt, ModifiedBy, ModifiedAt
    ];


    /// <summary>
    /// Every provenance field and its bookkeeping.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        CreatedBy,  CreatedAt,  ImportedBy,  ImportedAt,  ModifiedBy,  ModifiedAt,
        CreatedById, ImportedById, ModifiedById, History
    ];


    /// <summary>
    /// Who created the measurement.
    /// </summary>
    public const string CreatedBy = "Meta_CreatedBy";

    /// <summary>
    /// When it was created.
    /// </summary>
    public const string CreatedAt = "Meta_CreatedAt";

    /// <summary>
    /// Who imported it into this machine.
    /// </summary>
    public const string ImportedBy = "Meta_ImportedBy";

    /// <summary>
    /// When it was imported.
    /// </summary>
    public const string ImportedAt = "Meta_ImportedAt";

    /// <summary>
    /// Who changed it last.
    /// </summary>
    public const string ModifiedBy = "Meta_ModifiedBy";

    /// <summary>
    /// When it was last changed.
    /// </summary>
    public const string ModifiedAt = "Meta_ModifiedAt";

    /// <summary>
    /// The prefix of the hidden fields, the ids behind the names.
    /// </summary>
    private const string HiddenPrefix = "Prov_";


    /// <summary>
    /// The authenticated identity of the person behind
    /// <see cref="CreatedBy" />.
    /// </summary>
    public const string CreatedById = "Prov_CreatedById";

    /// <summary>
    /// The authenticated identity of the person behind
    /// <see cref="ImportedBy" />.
    /// </summary>
    public const string ImportedById = "Prov_ImportedById";

    /// <summary>
    /// The authenticated identity of the person behind
    /// <see cref="ModifiedBy" />.
    /// </summary>
    public const string ModifiedById = "Prov_ModifiedById";

    /// <summary>
    /// The key of the history of changes.
    /// </summary>
    public const string History = "history";


    /// <summary>
    /// Whether <paramref name="field" /> is provenance bookkeeping, i.e. it
    /// lives in <see cref="CompactMeasurement.Meta">Meta</see> or
    /// <see cref="CompactMeasurement.Data">Data</see> like any metric but is
    /// never shown wherever metrics are listed.
    /// </summary>
    public static bool IsHiddenField(string field)
    {
        // The prefix test is ordinal, so only names that start with exactly "Prov_", in that case,
        // count as hidden.
        return field.StartsWith(HiddenPrefix, StringComparison.Ordinal);
    }


    /// <summary>
    /// Whether <paramref name="field" /> is one of the six fields a user sees;
    /// each shows its name in <see cref="CompactMeasurement.Meta">Meta</see>
    /// and brings its id in the hidden <c>Prov_*</c> field of
    /// <see cref="CompactMeasurement.Data">Data</see>.
    /// </summary>
    public static bool IsVisibleField(string field)
    {
        // The match is exact and case-sensitive. The Prov_* id fields and History are not visible
        // fields.
        return field is
            CreatedBy or CreatedAt or
            ImportedBy or ImportedAt or
            ModifiedBy or ModifiedAt;
    }


    /// <summary>
    /// The metric (names and category) of a provenance field. Summaries
    /// build columns from these like from any other metric's, so the six
    /// texts stand in one spot.
    /// </summary>
    /// <param name="field">
    /// The field's id, a visible <c>Meta_...</c> field.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="field" /> is not one of the visible provenance
    /// fields.
    /// </exception>
    public static Schema.Metric Metric(string field)
    {
        // Any field outside the six throws. MatchColumn relies on every VisibleFields entry having
        // a case here.
        var names = field switch
        {
            CreatedBy  => ("Created by",  "Erstellt von"),
            CreatedAt  => ("Created at",  "Erstellt am"),
            ImportedBy => ("Imported by", "Importiert von"),
            ImportedAt => ("Imported at", "Importiert am"),
            ModifiedBy => ("Modified by", "Geändert von"),
            ModifiedAt => ("Modified at", "Geändert am"),
            _ => throw new ArgumentException($"'{field}' is not a provenance field.",
                                             nameof(field))
        };

        // Both English cultures share the same text. Every provenance column lands in the "system"
        // category.
        return new Schema.Metric(
            MetricId: field,
            Category: "system",
            Names: new Dictionary<string, string>
            {
                ["en-US"] = names.Item1,
                ["en-GB"] = names.Item1,
                ["de-DE"] = names.Item2
            },
            DataType: Schema.DataTypes.String);
    }


    /// <summary>
    /// Sets the created fields; existing ones are replaced.
    /// </summary>
    public static void SetCreated(CompactMeasurement row, ProvenancePerson person, DateTimeOffset at)
    {
        // The name and time are always overwritten. The id is overwritten only when the person has
        // a Key.
        Set(row, CreatedBy, CreatedAt, CreatedById, person, at);
    }


    /// <summary>
    /// Sets the imported fields; existing ones are replaced.
    /// </summary>
    public static void SetImported(CompactMeasurement row, ProvenancePerson person, DateTimeOffset at)
    {
        // This works the same as SetCreated: name and time always, the id only with a Key.
        Set(row, ImportedBy, ImportedAt, ImportedById, person, at);
    }


    /// <summary>
    /// Whether the measurement has any provenance value at all — a who or a
    /// when.
    /// </summary>
    public static bool HasAny(CompactMeasurement row)
    {
        // Only null counts as absent here. Unlike Has, an empty string counts as a value.
        return row.Meta.Any(data =>
            IsVisibleField(data.MetricId) && data.Value is not null);
    }


    /// <summary>
    /// Whether the measurement has a non-empty value for
    /// <paramref name="field" />.
    /// </summary>
    public static bool Has(CompactMeasurement row, string field)
    {
        // Both "" and null count as missing. A whitespace-only value still counts as present.
        return row.Meta.Any(data => data.MetricId == field && data.Value is not ("" or null));
    }


    /// <summary>
    /// The provenance field a file column belongs to, or null.
    /// </summary>
    /// <param name="header">
    /// The column's header; untrimmed.
    /// </param>
    public static string? MatchColumn(string header)
    {
        // Headers are trimmed and compared case-insensitively against both the field id and every
        // localized name. For example, " erstellt VON " matches Meta_CreatedBy. The first match in
        // VisibleFields order wins, and null comes back when nothing matches.
        var trimmed = header.Trim();

        return VisibleFields.FirstOrDefault(field =>
            string.Equals(field, trimmed, StringComparison.OrdinalIgnoreCase)
            || Metric(field).Names.Values.Any(name =>
                string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Takes a measurement's provenance from its file's values.
    ///
    /// The created fields are taken only when the measurement has no
    /// creator yet. The file's imported and modified entries become
    /// history entries; an entry without a readable time is dated now.
    /// </summary>
    public static void TakeFromFile(CompactMeasurement row,
                                    IReadOnlyDictionary<string, string> values)
    {
        string? Value(string field)
        {
            // A missing, empty or whitespace-only file value reads as null. Any other value is
            // returned trimmed.
            return values.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : null;
        }

        // An existing non-empty creator is never overwritten by the file. The Prov_CreatedById
        // field is not touched here.
        if (Value(CreatedBy) is { } created && !Has(row, CreatedBy))
        {
            Replace(row.Meta, CreatedBy, created);

            // The time of the name, when the file has one.
            if (Value(CreatedAt) is { } atText)
                Replace(row.Meta, CreatedAt, atText);
        }

        // The file's imported and modified values never reach the Meta fields. They only add
        // history entries, one per pair that has a name.
        foreach (
            var (field, timeField) in new (string field, string timeField)[]
            {
                (ImportedBy, ImportedAt),
                (ModifiedBy, ModifiedAt)
            }
        )
        {
            // A time without a name is dropped.
            if (Value(field) is not { } name)
                continue;

            // A missing or unreadable time becomes the current time. Text with no offset is read
            // as local time, and Change then stores it as UTC.
            var at = DateTimeOffset.TryParse(
                Value(timeField),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var parsed)
                    ? parsed
                    : DateTimeOffset.Now;

            // File entries carry no identity, so Subject and Issuer are null. The change is
            // recorded against the name field, going from null to the name.
            row.History.Add(Change(new ProvenancePerson(
                Name: name,
                Subject: null,
                Issuer: null), at, field, null, name));
        }
    }


    /// <summary>
    /// A provenance time in the fields' format.
    /// </summary>
    public static string Format(DateTimeOffset at)
    {
        // The format uses a 24-hour clock with the offset written as +hh:mm, using invariant
        // digits whatever the current culture is.
        return at.ToString("yyyy-MM-dd HH:mm:ss zzz",
                           System.Globalization.CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// A change, for <see cref="CompactMeasurement.History" />.
    /// </summary>
    public static ProvenanceChange Change(ProvenancePerson person, DateTimeOffset at,
                                          string field, object? old, object? @new)
    {
        // The offset is dropped because At holds UTC. Old and New are stored as ToString text, and
        // null stays null.
        return new ProvenanceChange(
            At: at.UtcDateTime,
            By: person.Name,
            BySubject: person.Subject,
            ByIssuer: person.Issuer,
            Field: field,
            Old: old?.ToString(),
            New: @new?.ToString());
    }


    /// <summary>
    /// The two fields of a pair; the id follows the name only with one.
    /// </summary>
    private static void Set(CompactMeasurement row, string byField, string atField,
                            string idField, ProvenancePerson person, DateTimeOffset at)
    {
        // The name and the time are replaced as a pair, so they always come from the same call.
        Replace(row.Meta, byField, person.Name);
        Replace(row.Meta, atField, Format(at));

        // With no Key, an id left by an earlier call stays in Data beside the new name.
        if (person.Key is { } key)
            Replace(row.Data, idField, key);
    }


    /// <summary>
    /// Sets a field's value, replacing ones that are already there.
    /// </summary>
    private static void Replace(System.Collections.Generic.List<CompactData> list, string field, object value)
    {
        // Every earlier entry for the field is removed, so exactly one remains. The new entry goes
        // to the end of the list.
        list.RemoveAll(data => data.MetricId == field);
        list.Add(new CompactData(field, value));
    }
}
