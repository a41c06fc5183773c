/*
 * Abstract base record giving derived DTOs an id, an optional version and a source id; it marks no
 * BsonId, so "id" maps as an ordinary field.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Base;

namespace Database.Lite.Entities
{
    public abstract record IdentifiableLiteDto : IIdentifiable
    {
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("ver")] public int? Version { get; set; }
        [BsonField("srcId")] public string? SourceIdentifier { get; set; }
    }
}
