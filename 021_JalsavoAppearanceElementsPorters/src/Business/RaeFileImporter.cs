/*
 * Reads a binary RAE file back into measurement tuples. It checks the magic number and version,
 * then collects the container tag up to the 255 escape byte and requires that tag to be "CBOR".
 * The remaining bytes are decoded into a RaeBinaryFile envelope. The payload is gunzipped unless
 * it is marked "none". Only the "MeasurementComponentMetaTuple[]" format is turned into tuples,
 * and each item in it gets an ImportResult.
 */
using Newtonsoft.Json;
using Jalsavo.AppearanceElements.Porters.Base;
using Jalsavo.AppearanceElements.Porters.Base.CBOR;
using Microsoft.Extensions.Logging.Abstractions;
using Jalsavo.AppearanceElements.Porters.Business.Entities;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.AppearanceElements.Porters.Business;

public class RaeFileImporter : IImporter
{
    // Imports a list of components meta tuples from a RAE byte array
    public async Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        var magicNumberWithVersion = new byte[RaeFileSettings.MagicNumberWithVersion.Length];
        // Data shorter than the four-byte prefix makes this copy throw before any header check
        // runs.
        Array.Copy(data, 0, magicNumberWithVersion, 0, RaeFileSettings.MagicNumberWithVersion.Length);

        // Validate that it's a .rae file
        var magicNumber = magicNumberWithVersion[..3].ToArray();
        var version = magicNumberWithVersion[3];

        if (!magicNumber.SequenceEqual(RaeFileSettings.MagicNumber))
        {
            throw new IOException("Invalid RAE file header.");
        }

        if (version != RaeFileSettings.Version)
        {
            throw new IOException("Invalid RAE file version.");
        }

        var index = RaeFileSettings.MagicNumberWithVersion.Length;

        // Container header: raw bytes up to the escape character
        var headerBytes = new List<byte>();

        // If no 255 byte is found, every remaining byte ends up in the tag, and the CBOR check
        // below rejects the file.
        for (var i = index; i < data.Length; i++)
        {
            if (data[i] == 255)
            {
                break;
            }

            headerBytes.Add(data[i]);
        }

        var headerSignature = headerBytes.ToArray();
        if (!headerSignature.SequenceEqual("CBOR"u8.ToArray()))
        {
            throw new IOException("RAE file does not contain a valid CBOR container.");
        }

        // Jump to data (+1 for escape character)
        index = RaeFileSettings.MagicNumberWithVersion.Length + headerBytes.Count + 1;

        // With the tag "CBOR", the envelope starts at 4 + 4 + 1 = 9 and runs to the end of the
        // array.
        var dataSpan = data.AsSpan(index, data.Length - index);
        var dataBytes = dataSpan.ToArray();
        var results = new List<ImportResult>();

        // Binary CBOR data
        var decoder = PeterO.Cbor.CBORObject.DecodeFromBytes(dataBytes);

        var raeFile = decoder.ToObject<RaeBinaryFile>();
        byte[]? type = null;

        // Any value other than exactly "none", including a missing one, is treated as gzip.
        if (raeFile.Compression != "none")
        {
            type = await CompressionHelper.UncompressGZip(raeFile.Data);
        }
        else
        {
            type = raeFile.Data;
        }

        var results2 = new List<MeasurementComponentMetaTuple>();

        // For any other format the payload is ignored, and both lists come back empty without an
        // error.
        if (raeFile.Format == "MeasurementComponentMetaTuple[]")
        {
            results2 = ImportMeasurementComponentMetaTuples(type, results);
        }

        return new ImportPayload
        {
            Results = results,
            Measurements = results2,
        };
    }

    private List<MeasurementComponentMetaTuple> ImportMeasurementComponentMetaTuples(
        byte[] dataBytes,
        List<ImportResult> results)
    {
        var convertedData = CborHelper.ConvertToDictionary(PeterO.Cbor.CBORObject.DecodeFromBytes(dataBytes));
        // A decoded root that is not a list is treated as having no items.
        var cborItems = convertedData as List<object?> ?? [];

        var componentMetadataTuples = new List<MeasurementComponentMetaTuple>();

        foreach (var item in cborItems)
        {
            // Each item starts as a failure with an empty identifier and is switched to success
            // only once it is a dictionary and also converts to the tuple DTO.
            var result = new ImportResult
            {
                MeasurementIdentifier = "",
                ErrorMessage = "Measurement entry is not a valid tuple dictionary.",
            };

            if (item is Dictionary<string, object?> itemDictionary)
            {
                var dto = GenericDictionaryConverters.FromDictionary(itemDictionary, typeof(MeasurementComponentMetaTupleGenericDto));
                if (dto is MeasurementComponentMetaTupleGenericDto asDto)
                {
                    var measurement = asDto.ToEntity();
                    componentMetadataTuples.Add(measurement);

                    result.Successful = true;
                    result.ErrorMessage = null;
                    // The identifier is taken from the converted entity and is set by assigning a
                    // modified copy of the result.
                    result = result with { MeasurementIdentifier = measurement.Meta.MeasurementIdentifier ?? "" };
                }
            }

            results.Add(result);
        }

        return componentMetadataTuples;
    }
}
