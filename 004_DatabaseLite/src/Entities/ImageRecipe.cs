/*
 * Stores an image recipe as an ordered list of steps, each naming a step type, an enabled flag and
 * its parameters as a JSON string.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Database.Lite.Entities
{
    public class ImageRecipeLiteDto
    {
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
        [BsonField("name")] public string Name { get; set; } = "";
        [BsonField("created_at")] public DateTime CreatedAt { get; set; }
        [BsonField("updated_at")] public DateTime UpdatedAt { get; set; }
        [BsonField("steps")] public List<ImageRecipeStepLiteDto> Steps { get; set; } = [];
    }

    public class ImageRecipeStepLiteDto
    {
        [BsonField("type_id")] public string TypeId { get; set; } = "";
        /// <summary>
        /// Steps are enabled by default, and ParametersJson defaults to an empty JSON object, so an
        /// unset step still carries valid JSON.
        /// </summary>
        [BsonField("enabled")] public bool Enabled { get; set; } = true;
        [BsonField("parameters_json")] public string ParametersJson { get; set; } = "{}";
    }
}
