#region

using Jalsavo.SeltaVex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;

/// <summary>
/// Normalises the <c>errors</c> field of a calibration-checkup kernel result before it is merged into
/// <see cref="Jalsavo.Sdk.Devices.Aesthetix.Models.AesthetixCompositeResultDto"/>.
/// </summary>
/// <remarks>
/// The kernel keys each error entry by its error code, so repeated occurrences of the same error
/// (for example several <c>canvas_jitter</c> or image-load failures) collide.
/// A colliding entry is delivered as a JSON array rather than an object, which breaks deserialisation of the
/// <c>errors</c> field (hence this custom converter).
/// </remarks>
internal class ErrorDictionaryConverter : JsonConverter<Dictionary<string, Dictionary<string, object>>>
{
    public override Dictionary<string, Dictionary<string, object>> ReadJson(JsonReader reader, Type objectType,
        Dictionary<string, Dictionary<string, object>> existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        // The token is loaded first so its type can be checked before anything is bound.
        var token = JToken.Load(reader);

        // On a key collision the kernel emits an array instead of an object; coerce to an empty dictionary
        if (token.Type == JTokenType.Array)
        {
            Logger.RLog.Warning("Unexpected format: 'errors' field received as JSON array instead of object. " +
                                "Raw content: {RawErrors}", token.ToString(Formatting.None));
            // All errors in the payload are discarded, not just the colliding ones; the raw text
            // survives only in the log.
            return [];
        }

        // A null result from ToObject becomes an empty dictionary, so callers never receive null.
        return token.ToObject<Dictionary<string, Dictionary<string, object>>>(serializer) ?? [];
    }

    /// <summary>
    /// Read-only: the default writer is used when serialising.
    /// </summary>
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, Dictionary<string, Dictionary<string, object>>? value,
        JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
