using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

/// <summary>
/// The JSON shape of a <see cref="JobTemplate"/>. <see cref="Serialize"/> writes the
/// one canonical shape - the aggregate's own. <see cref="Parse"/> accepts that shape,
/// and also the authoring shape a template would naturally be written in - "steps",
/// "title", "metric", "metrics", "positions", "part", and a rule's "scaleField" as a
/// header field id or its label - by renaming to the canonical fields.
/// <para>
/// Identifiers are minted here: missing node and rule ids become short random ids,
/// and a header field without an id gets one derived from its label.
/// </para>
/// <para>
/// Reference lookup is tolerant the same way input is: a part is named by identifier or
/// by name, a rule's scale field by field id or by header field label. Parsing stays
/// strict everywhere a reference must resolve - a rule's scale field, a step's part - so
/// a template with a dangling reference says which one dangles. The template's own
/// "identifier" field is discarded.
/// </para>
/// </summary>
public static class JobTemplateJson
{
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() } // Kind is an enum, which would otherwise serialize as an integer
	};

	public static string Serialize(JobTemplate template) => JsonSerializer.Serialize(template, Options);

	/// <summary>Parse leniency: field names are matched ignoring case.</summary>
	public static JobTemplate Parse(string json, IReadOnlyCollection<Part> parts)
	{
		JsonObject root = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject ?? throw new JsonException("The template must be a JSON object.");

		// Renaming yields when the canonical field is already present, so a template that carries
		// both "steps" and "nodes" keeps "nodes" and leaves "steps" to the deserializer.
		Rename(root, "steps", "nodes");
		Rename(root, "title", "name");

		JsonArray fields = root["headerFields"] as JsonArray ?? [];

		foreach (JsonObject field in fields.OfType<JsonObject>())
		{
			// A field needs its id before any rule is normalized, because rules resolve
			// "scaleField" against this list. A label that slugs to nothing gets a random id
			// instead.
			field["fieldId"] ??= Slug(field["label"]?.GetValue<string>() ?? "field");
		}

		List<(string Id, string? Label)> fieldIds = [.. fields.OfType<JsonObject>().Select(field =>
			(field["fieldId"]!.GetValue<string>(), field["label"]?.GetValue<string>()))];

		Normalize(root, fieldIds);
		Normalize(root["nodes"] as JsonArray, fieldIds, parts);

		// A parsed template never carries over an identifier from the text.
		root.Remove("identifier");

		try
		{
			return JsonSerializer.Deserialize<JobTemplate>(root, Options) ?? throw new JsonException("The template is empty.");
		}
		catch (JsonException e)
		{
			throw new JsonException($"The template does not fit the expected shape: {e.Message}", e);
		}
	}

	private static void Rename(JsonObject target, string from, string to)
	{
		if (target[from] is { } value && target[to] is null)
		{
			target.Remove(from);
			target[to] = value;
		}
	}

	private static void Normalize(JsonObject owner, List<(string Id, string? Label)> fieldIds)
	{
		foreach (JsonObject rule in (owner["rules"] as JsonArray ?? []).OfType<JsonObject>())
		{
			rule["ruleId"] ??= NewId();

			Rename(rule, "metric", "metricId");

			if (rule["scaleField"]?.GetValue<string>() is { } scale)
			{
				// A match on id wins over a label only by list order. The first field whose id or
				// label fits is taken, and duplicate labels resolve to the earliest one.
				rule["scaleFieldId"] = fieldIds.FirstOrDefault(field => field.Id == scale || string.Equals(field.Label, scale, StringComparison.OrdinalIgnoreCase)).Id
					?? throw new JsonException($"A rule is relative to the header field '{scale}', which the template does not have.");

				rule.Remove("scaleField");
			}
		}
	}

	private static void Normalize(JsonArray? nodes, List<(string Id, string? Label)> fieldIds, IReadOnlyCollection<Part> parts)
	{
		foreach (JsonObject step in (nodes ?? []).OfType<JsonObject>())
		{
			step["nodeId"] ??= NewId();

			Rename(step, "metrics", "metricIds");
			Rename(step, "positions", "children");

			if (step["part"]?.GetValue<string>() is { } partName)
			{
				// An exact identifier match is tried on the whole library before any name match,
				// so a part named like another part's identifier still resolves to that
				// identifier.
				Part part = parts.FirstOrDefault(candidate => candidate.Identifier == partName)
					?? parts.FirstOrDefault(candidate => string.Equals(candidate.Name, partName, StringComparison.OrdinalIgnoreCase))
					?? throw new JsonException($"There is no part '{partName}' in the library.");

				step["partId"] = part.Identifier;
				step.Remove("part");

				// a part step without positions of its own gets one position per point of the part
				if (step["children"] is not (JsonArray { Count: > 0 }))
				{
					// Positions are minted only when the step lists none. An empty "positions"
					// array counts as none, and it is replaced too.
					step["children"] = new JsonArray([.. part.Points.Select(point => (JsonNode?)new JsonObject
						{
							["nodeId"] = NewId(),
							["kind"] = "Position",
							["partPointId"] = point.PointId,
							["repeatCount"] = Math.Max(1, point.RepeatCount) // at least one reading per position
						})]);
				}
			}

			Normalize(step, fieldIds);
			// Recursion covers the positions just minted as well. Each of them already has a
			// nodeId, so the ??= keeps it.
			Normalize(step["children"] as JsonArray, fieldIds, parts); // a position recorded by hand carries cells or rules of its own
		}
	}

	/// <summary>
	/// Twelve hex characters of a new Guid: short enough to read, without any check against ids
	/// already in the template.
	/// </summary>
	private static string NewId() => Guid.NewGuid().ToString("N")[..12];

	private static string Slug(string label)
	{
		System.Text.StringBuilder sb = new();

		foreach (char c in label.ToLowerInvariant())
		{
			sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
		}

		// For example, "Bore Ø (mm)" becomes "bore----mm". Inner runs of dashes stay, and only the
		// ends are trimmed.
		string slug = sb.ToString().Trim('-');

		return slug.Length == 0 ? NewId() : slug;
	}
}
