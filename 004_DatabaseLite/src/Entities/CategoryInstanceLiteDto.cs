/*
 * Stores one instance of a category, tied to its definition only by the CategoryId string, with an
 * optional description, color and system key.
 */
using LiteDB;

namespace Database.Lite.Entities
{
    public class CategoryInstanceLiteDto
    {
        [BsonField("category_id")] public string CategoryId { get; set; } = "";
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("description")] public string? Description { get; set; }
        [BsonField("color")] public string? Color { get; set; }
        [BsonField("provenance")] public Jalsavo.DataVault.Entities.Business.CompactMeasurement.DefinitionProvenance Provenance { get; set; }
        [BsonField("is_archived")] public bool IsArchived { get; set; }
        [BsonField("system_key")] public string? SystemKey { get; set; }
        /// <summary>
        /// ObjectId is derived from Identifier: a null Identifier reads as ObjectId.Empty, and
        /// assigning Empty clears Identifier, so the key and the "id" field stay in step; a
        /// non-null Identifier must be a string that ObjectId can parse.
        /// </summary>
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
    }
}
