/*
 * Holds one measurement as lists of metric values keyed by MetricId, plus its files and change
 * history, and renders it as a single readable line. Lookups scan the lists linearly, and ToString
 * resolves each MetricId to a display name through the supplied metric list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using Schema;
using Schema.Extensions;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

public record CompactMeasurement
{
  public CompactMeasurement()
  {
    // Lists start empty so the lookup methods and ToString can enumerate them on a freshly built
    // instance.
    Meta = new List<CompactData>();
    Data = new List<CompactData>();
    Files = new List<FileCollection>();
    History = new List<ProvenanceChange>();
  }

  /// <summary>
  /// Newtonsoft serializes Identifier under the JSON name "id".
  /// </summary>
  [JsonProperty("id")]
  public string Identifier { get; set; }
  public string MeasurementBundleId { get; set; }
  public List<CompactData> Meta { get; set; }
  public List<CompactData> Data { get; set; }
  public List<FileCollection> Files { get; set; }
  public List<ProvenanceChange> History { get; set; }
  public int Index { get; set; }
  public string Name { get; set; }
  public object GetMetaFor(string metric)
  {
    // The first match wins on duplicate MetricIds; null means either no entry or a stored null
    // value.
    return Meta.FirstOrDefault(x=>x.MetricId == metric)?.Value;
  }

  public object GetDataFor(string metric)
  {
    return Data.FirstOrDefault(x=>x.MetricId == metric)?.Value;
  }

  public string ToString(List<Metric> metrics)
  {
    StringBuilder sb = new StringBuilder();
    sb.Append($"ID: {Identifier}; Index: {Index}; BundleId: {MeasurementBundleId}");   
    foreach (var m in Meta)
    {
      Metric metric;
      // Falls back to the raw MetricId when GetMetric finds nothing, Names is null or there is no
      // "en-US" entry; an unknown "X" holding 5 appends "; Meta_X: 5".
      string name = ((metric = metrics.GetMetric(m.MetricId)) != null ? metric.Names?.GetValueOrDefault("en-US") : null) ?? m.MetricId;
      sb.Append($"; Meta_{name}: {m.Value}");
    }
    foreach (var d in Data)
    {
      Metric metric;
      string name = ((metric = metrics.GetMetric(d.MetricId)) != null ? metric.Names?.GetValueOrDefault("en-US") : null) ?? d.MetricId;
      sb.Append($"; {name}: {d.Value}");
    }

    return sb.ToString();
  }
}
