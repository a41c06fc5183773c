/*
 * A versioned job definition that starts at version 1 and needs Name set when it is created. It
 * holds header field definitions, acceptance rules and nodes, an optional device schema id or
 * device class, a preferred ReferenceSet id, and string metadata.
 */
namespace Jalsavo.DataVault.Entities.Business.Jobs;

public record JobTemplate
{
	public string? Identifier { get; set; }

	public required string Name { get; set; }
	public int Version { get; set; } = 1;
	public DateTime LastModified { get; set; }
	public string? Description { get; set; }

	public string? DeviceSchemaId { get; set; }
	public string? DeviceClass { get; set; }

	/// <summary>
	/// The ReferenceSet measured against, or null when none is preferred.
	/// </summary>
	public string? DefaultReferenceId { get; set; }

	public List<JobFieldDefinition> HeaderFields { get; set; } = [];
	public List<AcceptanceRule> Rules { get; set; } = [];

	public List<JobNode> Nodes { get; set; } = [];

	public Dictionary<string, string> Metadata { get; set; } = [];
}
