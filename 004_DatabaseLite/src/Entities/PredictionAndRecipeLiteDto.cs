/*
 * Defines LiteDB document shapes for a prediction model, its source image recipes, and a label
 * with its score. A model document embeds its source recipes as a list, and each recipe embeds its
 * steps as ImageRecipeStepLiteDto entries.
 */
using LiteDB;

namespace Database.Lite.Entities
{
    /// <summary>
    /// LiteDB representation of a prediction model.
    /// </summary>
    public class PredictionModelLiteDto
    {
        /// <summary>
        /// This uses the same mapping as the part dto: ObjectId.Empty and a null Identifier stand
        /// for each other, so a model with no id reads as ObjectId.Empty.
        /// </summary>
        [BsonId]
        public ObjectId ObjectId
        {
            get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
            set => Identifier = value == ObjectId.Empty ? null : value.ToString();
        }

        [BsonField("id")]
        public string? Identifier { get; set; }

        [BsonField("name")]
        public string Name { get; set; } = string.Empty;

        [BsonField("file_name")]
        public string FileName { get; set; } = string.Empty;

        [BsonField("has_numeric_labels")]
        public bool HasNumericLabels { get; set; }

        [BsonField("image_source_id")]
        public string ImageSourceId { get; set; } = string.Empty;

        [BsonField("labels")]
        public List<string> Labels { get; set; } = [];

        [BsonField("imported_at")]
        public DateTime ImportedAt { get; set; }

        /// <summary>
        /// These recipes are stored inside the model document as nested entries, so they are loaded
        /// and saved together with the model.
        /// </summary>
        [BsonField("source_recipes")]
        public List<PredictionModelSourceRecipeLiteDto> SourceRecipes { get; set; } = [];
    }

    /// <summary>
    /// LiteDB representation of a source image recipe of a prediction model.
    /// </summary>
    public class PredictionModelSourceRecipeLiteDto
    {
        [BsonField("source_id")]
        public string SourceId { get; set; } = string.Empty;

        [BsonField("recipe_name")]
        public string RecipeName { get; set; } = string.Empty;

        [BsonField("steps")]
        public List<ImageRecipeStepLiteDto> Steps { get; set; } = [];
    }

    /// <summary>
    /// LiteDB representation of one prediction label and its numeric score.
    /// </summary>
    public class PredictionLabelScoreLiteDto
    {
        [BsonField("label")]
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// The score is a plain double, and no range is enforced here.
        /// </summary>
        [BsonField("score")]
        public double Score { get; set; }
    }
}
