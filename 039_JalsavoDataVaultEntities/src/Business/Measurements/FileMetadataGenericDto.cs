/*
 * JSON form of a file's author, creation time and image details, each mapped to a short lowercase
 * key.
 */
using System;
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

public record FileMetadataGenericDto
{
    [JsonProperty("author")]
    public string? Author { get; init; }

    [JsonProperty("created")]
    public DateTimeOffset? Created { get; init; }

    [JsonProperty("image")]
    public ImageMetadataGenericDto? Image { get; init; }
}
