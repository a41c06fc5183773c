/*
 * Holds one measurement's metadata in a compact JSON form, where Newtonsoft maps each property to
 * a short key such as "mId" or "cats". Every property is nullable and has a public setter, so an
 * object can be filled step by step and any key that was never set stays null. The record derives
 * from IdentifiableGenericDto and implements IMeasurementMeta, so it can be used wherever that
 * interface is expected.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Meta;

public record MeasurementMetaGenericDto : IdentifiableGenericDto, IMeasurementMeta
{
    [JsonProperty("mId")]
    public string? MeasurementIdentifier { get; set; }

    [JsonProperty("modId")]
    public string? ModuleIdentifier { get; set; }

    [JsonProperty("mType")]
    public MeasurementTypes? MeasurementType { get; set; }

    [JsonProperty("time")]
    public DateTimeOffset? Timestamp { get; set; }

    [JsonProperty("srcTime")]
    public DateTimeOffset? SourceTimestamp { get; set; }

    [JsonProperty("index")]
    public int? Index { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("proj")]
    public string? Project { get; set; }

    [JsonProperty("bat")]
    public string? Batch { get; set; }

    [JsonProperty("cust")]
    public string? Customer { get; set; }

    [JsonProperty("com")]
    public string? Comments { get; set; }

    [JsonProperty("tag")]
    public string[]? Tags { get; set; }

    [JsonProperty("grpId")]
    public string? GroupIdentifier { get; set; }

    [JsonProperty("grpLbl")]
    public string? GroupLabel { get; set; }

    [JsonProperty("search")]
    public string? SearchableText { get; set; }

    /// <summary>
    /// The dictionary keys become JSON object property names, so each key appears only once.
    /// </summary>
    [JsonProperty("cats")]
    public Dictionary<string, string>? CategoryAssignments { get; set; }

    /// <summary>Category name → instance name, as an exported archive carries them.</summary>
    [JsonProperty("catNames")]
    public Dictionary<string, string>? CategoryNames { get; set; }
};
