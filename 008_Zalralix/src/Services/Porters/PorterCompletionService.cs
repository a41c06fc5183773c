/*
 * Produces C# completions for the porter editor by loading every project file into a throwaway
 * Roslyn workspace and asking Roslyn's completion service at one position. The reference set and
 * the MEF host are built once, on first use, and shared by all calls. Each call creates its own
 * workspace, which is disposed when the call returns. Snippet items are dropped, and each
 * remaining item becomes a ScriptCompletionItem carrying the text to insert.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.Porters;

/// <summary>
/// C# completions in the porter editor: the project's .cs files compiled together against the
/// porter SDK, so a file sees the types of the others.
/// </summary>
public static class PorterCompletionService
{
    /// <summary>
    /// Covers the core runtime, LINQ, collections, the assembly holding PorterImportContext, and
    /// the System.Runtime and netstandard facades; Distinct drops repeats, since several of these
    /// types share one assembly.
    /// </summary>
    private static readonly Lazy<List<MetadataReference>> References = new(() =>
        new[]
        {
            typeof(object).Assembly,
            typeof(Enumerable).Assembly,
            typeof(List<>).Assembly,
            typeof(Zalralix.Porters.PorterImportContext).Assembly,
            System.Reflection.Assembly.Load("System.Runtime"),
            System.Reflection.Assembly.Load("netstandard"),
        }.Distinct().Select(assembly => (MetadataReference)MetadataReference.CreateFromFile(assembly.Location)).ToList());

    /// <summary>
    /// The completion providers live in the Features assemblies, so they are added to the default
    /// host; without them GetService finds no service and every call returns an empty list.
    /// </summary>
    private static readonly Lazy<MefHostServices> HostServices = new(() =>
        MefHostServices.Create(MefHostServices.DefaultAssemblies.Concat(new[]
        {
            System.Reflection.Assembly.Load("Microsoft.CodeAnalysis.Features"),
            System.Reflection.Assembly.Load("Microsoft.CodeAnalysis.CSharp.Features"),
        })));

    /// <summary>Completions at <paramref name="position"/> in <paramref name="file"/>, one of the keys of <paramref name="texts"/>.</summary>
    public static async Task<(int Start, List<ScriptCompletionItem> Items)> GetCompletions(
        IReadOnlyDictionary<string, string> texts, string file, int position, CancellationToken cancellationToken = default)
    {
        using AdhocWorkspace workspace = new(HostServices.Value, "Custom");
        Project project = workspace.AddProject(ProjectInfo.Create(ProjectId.CreateNewId(), VersionStamp.Create(), "Porter", "Porter",
            LanguageNames.CSharp, compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
            metadataReferences: References.Value));

        Document? target = null;
        foreach (var (name, text) in texts)
        {
            var document = workspace.AddDocument(project.Id, name, SourceText.From(text));
            project = document.Project;
            // Keys are matched with ordinal string equality, so file must equal a key exactly.
            if (name == file)
                target = document;
        }

        // A file that is not a key, or a missing completion service, gives no items with the start
        // set to position.
        if (target is null || CompletionService.GetService(target) is not { } service)
            return (position, []);

        var list = await service.GetCompletionsAsync(target, position, cancellationToken: cancellationToken);
        if (list.ItemsList.Count == 0)
            return (position, []);

        // Start is where Roslyn's replacement span begins; e.g. with "Con" typed before position
        // 42 it is 39. Each item inserts InsertionText when present and non-empty, otherwise its
        // display text, and takes its first tag as its kind, or an empty string when it has no
        // tags.
        return (list.Span.Start, list.ItemsList
            .Where(item => !item.Tags.Contains(CompletionTags.Snippet))
            .Select(item => new ScriptCompletionItem(item.DisplayText,
                item.Properties.TryGetValue("InsertionText", out var insert) && !string.IsNullOrEmpty(insert) ? insert : item.DisplayText,
                item.Tags.FirstOrDefault() ?? "", item.InlineDescription))
            .ToList());
    }
}
