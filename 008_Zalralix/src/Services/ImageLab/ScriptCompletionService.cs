/*
 * Answers code-completion requests for an image-processing C# script. Each call builds a throwaway
 * Roslyn ad-hoc workspace holding one script document and asks Roslyn's completion service for
 * items at a caret offset. It then maps those items to ScriptCompletionItem records, each tagged
 * with a kind string from KindOf. The metadata references and MEF host services are lazily built
 * once and shared by every call, while the workspace is disposed when GetCompletions returns.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using Zalralix.Services.ImageLab.Steps;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// IntelliSense for the ImageLab code editor: a Roslyn
/// <see cref="CompletionService"/> over an in-memory workspace, analysing a C#
/// script as a submission hosted by <see cref="ImageLabScriptContext"/>.
///
/// <para><b>Lifecycle:</b> the workspace is built fresh per call and disposed before the
/// call returns.</para>
/// </summary>
public static class ScriptCompletionService
{
    /// <summary>Metadata assemblies referenced by the completion compilation.</summary>
    private static readonly Lazy<List<Microsoft.CodeAnalysis.MetadataReference>> References = new(() =>
        new[]
        {
            typeof(object).Assembly,
            typeof(Enumerable).Assembly,
            typeof(List<>).Assembly,
            typeof(OpenCvSharp.Mat).Assembly,
            typeof(Jalsavo.SolneLia.Business.SurfaceCalculations).Assembly,
            typeof(Jalsavo.SolneLia.Imaging.Business.ImagingMats).Assembly,
            typeof(ImageLabScriptContext).Assembly,
            System.Reflection.Assembly.Load("System.Runtime"),
            System.Reflection.Assembly.Load("netstandard"),
        }.Distinct().Select(assembly => (Microsoft.CodeAnalysis.MetadataReference)MetadataReference.CreateFromFile(assembly.Location)).ToList());

    /// <summary>
    /// The Features assemblies supply Roslyn's completion service and its providers; the default
    /// host assemblies alone only cover compilation and workspace services.
    /// </summary>
    private static readonly Lazy<MefHostServices> HostServices = new(() =>
        MefHostServices.Create(MefHostServices.DefaultAssemblies.Concat(new[]
        {
            System.Reflection.Assembly.Load("Microsoft.CodeAnalysis.Features"),
            System.Reflection.Assembly.Load("Microsoft.CodeAnalysis.CSharp.Features"),
        })));

    /// <summary>
    /// These are passed as compilation-level usings, so scripts can name their types without
    /// writing using directives.
    /// </summary>
    private static readonly string[] Imports =
    {
        "System", "System.Linq", "System.Collections.Generic",
        "OpenCvSharp",
        "Jalsavo.RilNetCalculations.Business",
        "Jalsavo.RilNetCalculations.Business.Lustre",
        "Jalsavo.RilNetCalculations.Imaging.Business",
    };

    /// <summary>
    /// Returns the offset where the chosen item's text should start replacing, plus the items. When
    /// there is no service or no item, the start is the caret position itself and the list is
    /// empty.
    /// </summary>
    public static async Task<(int Start, List<ScriptCompletionItem> Items)> GetCompletions(
        string code, int position, CancellationToken cancellationToken = default)
    {
        using Microsoft.CodeAnalysis.AdhocWorkspace workspace = new(HostServices.Value, "Custom");

        ProjectId projectId = ProjectId.CreateNewId();
        VersionStamp version = VersionStamp.Create();
        // A submission project whose host object is ImageLabScriptContext lets the script use that
        // type's members as globals. The Script parse kind allows top-level statements.
        Microsoft.CodeAnalysis.ProjectInfo projectInfo = Microsoft.CodeAnalysis.ProjectInfo.Create(
            projectId,
            version,
            "ImageLabScript",
            "ImageLabScript",
            Microsoft.CodeAnalysis.LanguageNames.CSharp,
            compilationOptions: new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                usings: Imports),
            parseOptions: new CSharpParseOptions(LanguageVersion.Default, kind: SourceCodeKind.Script),
            metadataReferences: References.Value,
            isSubmission: true,
            hostObjectType: typeof(ImageLabScriptContext));

        Project project = workspace.AddProject(projectInfo);
        // The document text is exactly the code string, so position must be an offset into it,
        // from 0 to code.Length.
        Microsoft.CodeAnalysis.Document document = workspace.AddDocument(Microsoft.CodeAnalysis.DocumentInfo.Create(
            DocumentId.CreateNewId(project.Id),
            "Script.csx",
            sourceCodeKind: SourceCodeKind.Script,
            loader: TextLoader.From(TextAndVersion.Create(SourceText.From(code), VersionStamp.Create()))));

        // This is null when the host services expose no completion service for C# documents.
        CompletionService? service = CompletionService.GetService(document);
        if(service is null)
            return (position, []);

        Microsoft.CodeAnalysis.Completion.CompletionList list = await service.GetCompletionsAsync(document, position,
            cancellationToken: cancellationToken);

        // Returning here keeps the start at position instead of reading list.Span from an empty
        // list.
        if(list.ItemsList.Count == 0)
            return (position, []);

        int start = list.Span.Start;
        // Snippet items are dropped. The inserted text comes from the "InsertionText" property
        // when it is present and non-empty, otherwise from the display text. Detail is always
        // null.
        List<ScriptCompletionItem> items = list.ItemsList
            .Where(item => !item.Tags.Contains(CompletionTags.Snippet))
            .Select(item => new ScriptCompletionItem(
                item.DisplayText,
                string.IsNullOrEmpty(item.Properties.GetValueOrDefault("InsertionText"))
                    ? item.DisplayText
                    : item.Properties["InsertionText"],
                KindOf(item),
                Detail: null))
            .ToList();

        return (start, items);
    }

    /// <summary>Classify a Roslyn item for icon colour. First match wins.</summary>
    private static string KindOf(Microsoft.CodeAnalysis.Completion.CompletionItem item)
    {
        // Tags are checked in the item's own order, and the first tag matching any case decides
        // the result. For example, tags [Public, Method] skip Public and yield "method".
        foreach(string tag in item.Tags)
            switch(tag)
            {
                case CompletionTags.Method:
                case CompletionTags.ExtensionMethod:
                    return "method";
                case CompletionTags.Property:
                    return "property";
                case CompletionTags.Constant:
                case CompletionTags.Field:
                case CompletionTags.EnumMember:
                    return "field";
                case CompletionTags.Class:
                case CompletionTags.Structure:
                case CompletionTags.Interface:
                case CompletionTags.Enum:
                    return "type";
                case CompletionTags.Keyword:
                    return "keyword";
                case CompletionTags.Local:
                case CompletionTags.Parameter:
                    return "local";
                case CompletionTags.Namespace:
                    return "namespace";
            }
        // This is reached when no tag matched, including for items with no tags at all.
        return "other";
    }
}
