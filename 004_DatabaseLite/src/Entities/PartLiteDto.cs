/*
 * A plain LiteDB document class for a part, holding its name, points, image file id, last
 * modification time and string metadata.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Database.Lite.Entities
{
    /// <summary>
    /// LiteDB-specific part dto.
    /// </summary>
    public class PartLiteDto
    {
        /// <summary>
        /// This maps Identifier to the document id. A null Identifier reads as ObjectId.Empty, and
        /// setting ObjectId.Empty puts Identifier back to null, so the two stay in step.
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

        [BsonField("points")]
        public List<PartPoint> Points { get; set; } = [];

        [BsonField("image_file_id")]
        public string? ImageFileId { get; set; }

        [BsonField("last_modified")]
        public DateTime LastModified { get; set; }

        [BsonField("metadata")]
        public Dictionary<string, string> Metadata { get; set; } = [];
    }
}
