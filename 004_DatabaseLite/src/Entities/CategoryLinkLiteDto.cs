/*
 * Pairs two category instances by their identifier strings as one stored link; nothing here orders
 * InstanceAId against InstanceBId.
 */
using LiteDB;

namespace Database.Lite.Entities
{
    public class CategoryLinkLiteDto
    {
        [BsonField("instance_a")] public string InstanceAId { get; set; } = "";
        [BsonField("instance_b")] public string InstanceBId { get; set; } = "";
        /// <summary>
        /// The key works the same way as the other DTOs' ObjectId mapping.
        /// </summary>
        [BsonId] public ObjectId ObjectId { get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty; set => Identifier = value == ObjectId.Empty ? null : value.ToString(); }
        [BsonField("id")] public string? Identifier { get; set; }
    }
}
