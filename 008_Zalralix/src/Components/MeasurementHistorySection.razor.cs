using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Components;

/// <summary>
/// Who did what, and when, to a single measurement, together with the recorded changes.
/// </summary>
public partial class MeasurementHistorySection : ComponentBase
{
	[Parameter] public CompactMeasurement Measurement { get; set; }

	/// <summary>Full metric metadata; without it changed fields show their raw IDs.</summary>
	[Parameter] public MeasurementBundle Bundle { get; set; }

	[Inject] private IStringLocalizer<Global> L { get; set; }

	/// <summary>label, icon, who, when, verified account</summary>
	private IEnumerable<(string Label, string Icon, string By, string At, string BySubject)> Origin()
	{
		// The last element is the signed-in account id; when it is null the markup flags the name
		// as not verified.
		yield return (L["Created"], "sparkles", Meta("Meta_CreatedBy"), Meta("Meta_CreatedAt"), Data("Prov_CreatedById"));

		yield return (L["Imported"], "file-down", Meta("Meta_ImportedBy"), Meta("Meta_ImportedAt"), Data("Prov_ImportedById"));

		yield return (L["Last modified"], "pencil", Meta("Meta_ModifiedBy"), Meta("Meta_ModifiedAt"), Data("Prov_ModifiedById"));
	}

	/// <summary>
	/// Yields null when the measurement or field is missing, which the markup renders as "Not
	/// recorded".
	/// </summary>
	private string Meta(string field) => Measurement?.GetMetaFor(field)?.ToString();

	private string Data(string field) => Measurement?.GetDataFor(field)?.ToString();

	/// <summary>A change is recorded by metric id, so display its name.</summary>
	private string FieldName(string field)
	{
		var metric = Bundle?.Meta?.FirstOrDefault(metric => metric.MetricId == field);
		// With no matching metric in Bundle, the raw id is shown, minus a leading "Meta_" prefix;
		// e.g. "Meta_CreatedBy" shows as "CreatedBy".
		return metric == null ? (field.StartsWith("Meta_", System.StringComparison.Ordinal) ? field["Meta_".Length..] : field) : MetricDisplayNames.MetaDisplayName(metric, L);
	}
}
