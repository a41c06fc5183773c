using Markdig;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;

namespace Zalralix.Components.Ai;

/// <summary>Renders the assistant's markdown reports.</summary>
public static partial class AiMarkdown
{
	/// <summary>
	/// Markdig's advanced pipeline. Raw HTML is disabled: these are untrusted model responses.
	/// </summary>
	private static readonly MarkdownPipeline Pipeline =
		new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

	/// <summary>Matches the measurement references the assistant is asked to write.</summary>
	[GeneratedRegex(@"\[\[m:(?<id>[^\]\s]+)\]\]", RegexOptions.CultureInvariant)]
	private static partial Regex MeasurementReference();

	/// <summary>
	/// Renders the markdown to HTML and expands the model's measurement references into chips that show
	/// the description of each referenced measurement.
	/// </summary>
	public static MarkupString Render(string markdown, Func<string, string> describeMeasurement)
	{
		// DisableHtml keeps any raw tags in the model's text escaped, so only markdown produces
		// markup here.
		string html = Markdown.ToHtml(markdown, Pipeline);
		// References are expanded after markdown conversion, so the inserted chip markup is never
		// parsed as markdown.
		string withMeasurements = MeasurementReference().Replace(html, match =>
		{
			string id = match.Groups["id"].Value;
			// The description comes from the caller and is encoded before being placed into the
			// chip.
			string reading = WebUtility.HtmlEncode(describeMeasurement(id));
			// The id is encoded again for the attribute, since Markdig has already encoded the
			// text the pattern matched.
			return $"<span class=\"ai-ref\" data-measurement-id=\"{WebUtility.HtmlEncode(id)}\">{reading}</span>";
		});
		return new MarkupString(withMeasurements);
	}
}
