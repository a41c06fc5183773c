/*
 * LiteDB document shape for a category definition, mapped field by field to snake_case BSON names;
 * unlike the ObjectId-based DTOs beside it, its string Identifier is itself the document key.
 */
using LiteDB;

namespace Database.Lite.Entities
{
    public class CategoryDefinitionLiteDto
    {
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("icon")] public string Icon { get; set; } = "tag";
        /// <summary>
        /// The initializers give a new definition, or one loaded from a document missing these
        /// fields, a usable name, icon and color string instead of null.
        /// </summary>
        [BsonField("color")] public string Color { get; set; } = "#8e8e93";
        [BsonField("provenance")] public Jalsavo.DataVault.Entities.Business.CompactMeasurement.DefinitionProvenance Provenance { get; set; }
        [BsonId] public string? Identifier { get; set; }
        [BsonField("is_system")] public bool IsSystem { get; set; }
        [BsonField("kind")] public Jalsavo.DataVault.Entities.Business.Categories.CategoryKind Kind { get; set; }
        [BsonField("is_numeric")] public bool IsNumeric { get; set; }
        [BsonField("sort_order")] public int SortOrder { get; set; }
    }
}
