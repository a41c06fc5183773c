/*
 * Supplies source-generated System.Text.Json metadata for serializing and deserializing
 * AccountDirectory.Data.
 */
using System.Text.Json.Serialization;

namespace Zalralix.Host.Services
{
    // Types not listed here get no generated metadata from this context.
    [JsonSerializable(typeof(AccountDirectory.Data))]
#pragma warning disable SYSLIB1220, SYSLIB1222
    internal sealed partial class AccountDirectoryJsonContext : JsonSerializerContext
#pragma warning restore SYSLIB1220, SYSLIB1222
    {
    }
}
