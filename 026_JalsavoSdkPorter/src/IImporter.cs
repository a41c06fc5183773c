using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.Sdk.Porter;

public interface IImporter
{
    /// <summary>
    /// The awaited payload carries the per-measurement import results alongside the decoded data.
    /// </summary>
    Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data);
}
