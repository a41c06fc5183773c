/*
 * Maps a calibration profile to a LiteDB document with snake_case field names, and derives the
 * BSON id from the string Identifier.
 */
using LiteDB;

namespace Database.Lite.Entities;

public class CalibrationProfileLiteDto
{
    [BsonId]
    public ObjectId ObjectId
    {
        // A null Identifier reads as ObjectId.Empty, and setting Empty stores null, so a profile
        // without an id round-trips without an id string.
        get => Identifier != null ? new ObjectId(Identifier) : ObjectId.Empty;
        set => Identifier = value == ObjectId.Empty ? null : value.ToString();
    }

    [BsonField("id")]
    public string? Identifier { get; set; }

    [BsonField("name")]
    public string Name { get; set; } = "";

    [BsonField("um_per_pixel")]
    public double MicrometersPerPixel { get; set; }

    [BsonField("match_width")]
    public int? MatchWidth { get; set; }

    [BsonField("match_height")]
    public int? MatchHeight { get; set; }

    [BsonField("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [BsonField("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; }
}
