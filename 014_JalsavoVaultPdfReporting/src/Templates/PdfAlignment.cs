/*
 * Alignment values, serialized to and from JSON by their names.
 */
using System.Text.Json.Serialization;

namespace Jalsavo.Vault.PdfReporting.Templates;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PdfAlignment
{
    Left,
    Center,
    Right
}
