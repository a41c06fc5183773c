using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Markdig;
using Microsoft.AspNetCore.Components;

namespace Zalralix.Services.Legal;

/// <summary>The legal texts from <c>Ome Pro/Legal/</c> (embedded), rendered as HTML.</summary>
public static class LegalDocuments
{
    public const string Version = "2026-09-26-draft";

    /// <summary>The texts are placeholders until they have been settled —
    /// the dialogs say so instead of presenting a draft as final.</summary>
    public static bool IsDraft => Version.Contains("draft", StringComparison.Ordinal);

    /// <summary>
    /// DisableHtml makes raw HTML in the Markdown appear as text, so only Markdown constructs
    /// become markup.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    public static MarkupString Render(LegalDocument document, CultureInfo culture)
    {
        // Falls back from the UI language to English, then to an empty document if neither
        // resource is embedded.
        var markdown = Load(document, culture.TwoLetterISOLanguageName) ?? Load(document, "en") ?? "";
        return new MarkupString(Markdown.ToHtml(markdown, Pipeline));
    }

    /// <summary>
    /// English counts as translated without a lookup because it is the fallback Render uses.
    /// </summary>
    public static bool IsTranslated(LegalDocument document, CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "en" || Load(document, culture.TwoLetterISOLanguageName) != null;

    private static string? Load(LegalDocument document, string language)
    {
        var name = document == LegalDocument.LicenceAgreement ? "licence-agreement" : "data-notice";
        // The resource name joins document, language and ".md", e.g.
        // "Zalralix.Legal.data-notice.de.md" for German.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Zalralix.Legal.{name}.{language}.md");
        if (stream == null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
