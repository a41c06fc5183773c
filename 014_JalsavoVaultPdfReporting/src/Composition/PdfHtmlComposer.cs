/*
 * Builds one HTML document for PDF rendering. It gathers report data, template settings and
 * derived values into a read-only Scriban global object, renders the embedded stylesheet template
 * against that object, then parses and renders the main "document" template. Sections and includes
 * are resolved by SectionTemplateLoader, which prefers non-blank caller overrides and otherwise
 * reads embedded Sections files, throwing for unknown names. Styles and chart script are added to
 * the model after the context is created but before the main render reads them.
 */
using System.Globalization;
using Jalsavo.Vault.PdfReporting.Helpers;
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;
using Scriban;
using Scriban.Runtime;

namespace Jalsavo.Vault.PdfReporting.Composition;

/// <summary>
/// Composes the single full HTML document that is rendered to PDF. Section
/// markup files are combined by a Scriban main template; the section partials
/// are resolved through <see cref="SectionTemplateLoader"/> so they share the
/// same context.
/// </summary>
public class PdfHtmlComposer
{
    public const string DocumentTemplateName = "document";
    public const string ReadyFlag = "__pdfReady";

    public string Compose(PdfReport report, PdfTemplatePackage package)
    {
        PdfTemplate template = package.Template;
        SectionTemplateLoader loader = new(template.HtmlOverrides);

        // A missing "cover" entry means the cover is shown; only an entry with Enabled set to
        // false hides it.
        bool hasCover = template.Sections.FirstOrDefault(s => s.Key == "cover")?.Enabled ?? true;
        List<PdfSectionConfig> contentSections = template.Sections
            .Where(s => s.Enabled && s.Key != "cover")
            .ToList();

        // Groups cover fields by Group, keeps only fields with non-blank values, and drops groups
        // left with none, so a group whose values are all whitespace disappears.
        List<ScriptObject> coverGroups = report.Info.CoverFields
            .GroupBy(field => field.Group)
            .Select(group => new ScriptObject
            {
                ["key"] = group.Key,
                ["fields"] = group.Where(field => !string.IsNullOrWhiteSpace(field.Value)).ToList()
            })
            .Where(group => ((List<PdfCoverField>)group["fields"]).Count > 0)
            .ToList();

        ScriptObject model = new();
        // Every global is set read-only, so template code cannot reassign these names.
        model.SetValue("report", report, true);
        model.SetValue("labels", report.Labels, true);
        model.SetValue("template", template, true);
        model.SetValue("tokens", template.Tokens, true);
        model.SetValue("logo_url", package.GetAssetDataUrl(template.Logo.AssetName), true);
        // Invariant culture keeps the yyyy-MM-dd HH:mm stamp independent of the server culture.
        model.SetValue("date_text", report.Info.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), true);
        model.SetValue("has_cover", hasCover, true);
        model.SetValue("content_sections", contentSections, true);
        model.SetValue("cover_groups", coverGroups, true);
        model.SetValue("custom_css", template.CustomCss ?? "", true);
        // Printable width in millimetres, available both to section templates and to styles.css.
        model.SetValue("content_width_mm", ContentWidthMm(template.Page), true);
        // Exposes data_url to templates, turning an image into an inline base64 data URL carrying
        // its MIME type.
        model.Import("data_url", (Func<PdfImage, string>)(image =>
            $"data:{image.MimeType};base64,{Convert.ToBase64String(image.Data)}"));

        // The same model object becomes the context's global scope, so values set on it below
        // still reach the main render.
        TemplateContext context = CreateContext(loader, model);
        // styles.css is itself a Scriban template, rendered against the model so it can use tokens
        // and the content width.
        model.SetValue("styles", RenderStyles(template, model), true);
        model.SetValue("echarts_js", EmbeddedAssets.ReadText("echarts.min.js"), true);

        // The main template also goes through the loader, so a "document" override replaces it
        // entirely.
        Template main = Template.Parse(loader.LoadSource(DocumentTemplateName), DocumentTemplateName);
        ThrowOnErrors(main);
        return main.Render(context);
    }

    /// <summary>
    /// Landscape uses the paper height as the width; for 210 by 297 paper with 15 mm side margins,
    /// portrait gives 180 and landscape 267.
    /// </summary>
    public static double ContentWidthMm(PdfPageSetup page)
    {
        (double widthMm, double heightMm) = Rendering.PdfPaperFormat.SizeMm(page.Format);
        double paperWidth = page.Landscape ? heightMm : widthMm;
        return paperWidth - page.MarginLeftMm - page.MarginRightMm;
    }

    private static TemplateContext CreateContext(SectionTemplateLoader loader, ScriptObject globals)
    {
        // Snake-case member names, no loop limit and no practical cap on string conversion length.
        TemplateContext context = new()
        {
            TemplateLoader = loader,
            MemberRenamer = StandardMemberRenamer.Default,
            LoopLimit = 0,
            LimitToString = int.MaxValue
        };
        context.PushGlobal(globals);
        return context;
    }

    private static string RenderStyles(PdfTemplate template, ScriptObject globals)
    {
        Template styles = Template.Parse(EmbeddedAssets.ReadText("styles.css"), "styles.css");
        ThrowOnErrors(styles);
        // A separate context without the section loader, keeping Scriban's default loop limit.
        TemplateContext context = new()
        {
            MemberRenamer = StandardMemberRenamer.Default,
            LimitToString = int.MaxValue
        };
        context.PushGlobal(globals);
        return styles.Render(context);
    }

    private static void ThrowOnErrors(Template template)
    {
        if (template.HasErrors)
        {
            throw new InvalidDataException(
                $"PDF template '{template.SourceFilePath}' has errors: {string.Join("; ", template.Messages)}");
        }
    }
}

/// <summary>
/// Resolves section markup: caller overrides by logical name, then the
/// library's embedded defaults under Sections/&lt;name&gt;.sbn.html.
/// </summary>
internal class SectionTemplateLoader : ITemplateLoader
{
    private IReadOnlyDictionary<string, string> overrides;

    public SectionTemplateLoader(IReadOnlyDictionary<string, string> overrides)
    {
        this.overrides = overrides;
    }

    public string LoadSource(string templateName)
    {
        // A whitespace-only override is ignored and the embedded default is used instead.
        if (overrides.TryGetValue(templateName, out string? custom) && !string.IsNullOrWhiteSpace(custom))
        {
            return custom;
        }

        string path = $"Sections/{templateName}.sbn.html";
        // Checked first so an unknown name is reported as a section rather than as a missing
        // resource.
        if (!EmbeddedAssets.Exists(path))
        {
            throw new InvalidDataException($"Unknown PDF template section '{templateName}'.");
        }

        return EmbeddedAssets.ReadText(path);
    }

    /// <summary>
    /// Paths are the logical names, so Load and the override lookup receive the name exactly as
    /// written in the include.
    /// </summary>
    public string GetPath(TemplateContext context, Scriban.Parsing.SourceSpan callerSpan, string templateName) => templateName;

    public string Load(TemplateContext context, Scriban.Parsing.SourceSpan callerSpan, string templatePath) =>
        LoadSource(templatePath);

    public ValueTask<string> LoadAsync(TemplateContext context, Scriban.Parsing.SourceSpan callerSpan, string templatePath) =>
        ValueTask.FromResult(LoadSource(templatePath));
}
