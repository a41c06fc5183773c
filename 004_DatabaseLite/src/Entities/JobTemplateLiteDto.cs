/*
 * Stores a job template: its name, version and last-modified time, optional description and device
 * references, and the header fields, acceptance rules and nodes that make it up.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Database.Lite.Entities
{
    public class JobTemplateLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        /// <summary>
        /// A new template starts at version 1.
        /// </summary>
        [BsonField("version")] public int Version { get; set; } = 1;
        [BsonField("last_modified")] public DateTime LastModified { get; set; }
        [BsonField("description")] public string? Description { get; set; }
        /// <summary>
        /// DeviceSchemaId, DeviceClass and DefaultReferenceId are all optional strings, so a
        /// template can exist without any of them.
        /// </summary>
        [BsonField("device_schema_id")] public string? DeviceSchemaId { get; set; }
        [BsonField("device_class")] public string? DeviceClass { get; set; }
        [BsonField("default_reference_id")] public string? DefaultReferenceId { get; set; }
        [BsonField("header_fields")] public List<JobFieldDefinition> HeaderFields { get; set; } = [];
        [BsonField("rules")] public List<AcceptanceRule> Rules { get; set; } = [];
        [BsonField("nodes")] public List<JobNode> Nodes { get; set; } = [];
        /// <summary>
        /// Metadata is a free-form string map, empty by default.
        /// </summary>
        [BsonField("metadata")] public Dictionary<string, string> Metadata { get; set; } = [];
    }
}
