namespace Zalralix.Services.Open;

/// One way the file's rows can become a data source — an option the user is offered by the preview panel.
public sealed record ImportOption(string Id, string Label, ImportOptionKind Kind, ImportConfidence Confidence);

/// What the engine found for one item: what it is, the options it can be imported with, or why it cannot.
public sealed record ImportDescription(
    string                       Path,
    ImportItemKind               Kind,
    string                       DisplayName,
    string?                      EntryPath,
    string?                      Format,
    string?                      DatasetFolder,
    IReadOnlyList<ImportOption>  Options,
    string?                      RecommendedId,
    bool                         Ambiguous,
    string?                      Problem,
    string?                      ProblemTemplate = null,
    object[]?                    ProblemArguments = null)
{
    /// The option that will be used, found by the id the engine recommended.
    public ImportOption? Recommended => Options.FirstOrDefault(option => option.Id == RecommendedId);

    /// <summary>
    /// Importable only for a file, archive or dataset that also carries a recommended option; C#
    /// binds &amp;&amp; tighter than the or-pattern, so the pattern is tested whole first. An
    /// Unsupported description is never importable, since its kind and its null recommendation both
    /// rule it out.
    /// </summary>
    public bool CanImport => Kind is ImportItemKind.File or ImportItemKind.Archive or ImportItemKind.Dataset && RecommendedId is not null;

    /// No preview exists, the only outcome is to say why.
    public static ImportDescription Unsupported(string path, string problem) =>
        new(path, ImportItemKind.Unsupported, System.IO.Path.GetFileName(path), null, null, null,
            Array.Empty<ImportOption>(), null, Ambiguous: false, problem);

    /// <summary>
    /// Keeps the template and arguments so ProblemText can translate later, while Problem holds the
    /// invariant-culture rendering as the English fallback. For example, template "Cannot read {0}"
    /// with "a.csv" gives Problem "Cannot read a.csv".
    /// </summary>
    public static ImportDescription Unsupported(string path, string template, params object[] arguments) =>
        new(path, ImportItemKind.Unsupported, System.IO.Path.GetFileName(path), null, null, null,
            Array.Empty<ImportOption>(), null, Ambiguous: false,
            string.Format(System.Globalization.CultureInfo.InvariantCulture, template, arguments), template, arguments);

    /// The problem text in the interface culture, falling back to what was reported in English.
    public string? ProblemText(Microsoft.Extensions.Localization.IStringLocalizer localizer) =>
        ProblemTemplate is null ? Problem : localizer[ProblemTemplate, ProblemArguments ?? Array.Empty<object>()];
}
