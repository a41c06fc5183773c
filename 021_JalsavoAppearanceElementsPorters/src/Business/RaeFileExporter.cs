/*
 * Turns measurement tuples into RAE output, either a binary file or a JSON string. Both paths
 * convert each tuple to its generic DTO and record one ExportResult per tuple; a tuple that fails
 * is still reported but is left out of the payload. The binary path CBOR-encodes the dictionaries,
 * optionally gzips them, hashes the result and wraps it in a RaeBinaryFile envelope behind the
 * magic number and a container tag. The JSON path serializes a RaeJsonFile that holds the DTOs
 * directly.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Jalsavo.AppearanceElements.Porters.Base;
using Jalsavo.AppearanceElements.Porters.Business.Entities;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalsavo.AppearanceElements.Porters.Business;

public class RaeFileExporter : IExporter
{
    // Produces the minimal RAE byte array from a list of measurements
    public async Task<(IEnumerable<ExportResult>, byte[]?)> ExportMeasurementsToByteArray(
        IEnumerable<MeasurementComponentMetaTuple> componentMetaTuple,
        RaeBinaryExportOptions options)
    {
        var cborList = new List<Dictionary<string, object?>>();
        var results = new List<ExportResult>();

        // One ExportResult is added per input tuple whatever the outcome, so results line up
        // one-to-one with the input while cborList may be shorter.
        foreach (var componentMetadataTuple in componentMetaTuple)
        {
            var result = new ExportResult
            {
                MeasurementIdentifier = componentMetadataTuple.Meta.Identifier,
            };
            try
            {
                var cborData = componentMetadataTuple
                    .ToGenericDto()
                    .ToDictionary();
                cborList.Add(cborData);

                result.Successful = true;
            }
            catch (Exception e)
            {
                // The failure is logged and recorded and the loop goes on, so this measurement is
                // simply absent from the encoded list.
                Serilog.Log.Error(e, "RAE export of a measurement failed.");

                result.Successful = false;
                result.Exception = e;
            }

            results.Add(result);
        }

        // The whole list becomes one CBOR array; an empty input still encodes, as an empty array.
        var cborObject = PeterO.Cbor.CBORObject.FromObject(cborList);
        var dataBytes = cborObject.EncodeToBytes();

        if (options.CompressionLevel != ExportCompressionLevel.None)
        {
            dataBytes = await CompressionHelper.CompressGZip(dataBytes, options.CompressionLevel);
        }

        // The hash covers the bytes as they are stored in Data, which is after compression when
        // compression is enabled; DataSize is likewise the stored length.
        var hash = await CryptoHelper.ToSha256(dataBytes);

        var raeBinaryFile = new RaeBinaryFile
        {
            Format = "MeasurementComponentMetaTuple[]",
            Version = 1,
            Data = dataBytes,
            DataSize = dataBytes.Length,
            DataContainer = "cbor",
            Compression = options.CompressionLevel == ExportCompressionLevel.None
                ? "none"
                : "gzip",
            HashAlgorithm = "sha256",
            Hash = hash,
            EncryptionAlgorithm = "none",
        };

        // Resulting layout: the four-byte magic number with version, then the five container bytes
        // "CBOR" plus the 255 escape byte, then the CBOR envelope, which therefore starts at
        // offset 9.
        var serializedRaeFile = PeterO.Cbor.CBORObject.FromObject(raeBinaryFile).EncodeToBytes();
        var headerCbor = "CBOR"u8.ToArray();
        var headerCborWithEscapeSequence = new byte[headerCbor.Length + 1];
        Buffer.BlockCopy(headerCbor, 0, headerCborWithEscapeSequence, 0, headerCbor.Length);
        headerCborWithEscapeSequence[headerCbor.Length] = 255;
        var jalsavoAppearanceElementsFile = new byte[RaeFileSettings.MagicNumberWithVersion.Length +
                                                      headerCborWithEscapeSequence.Length +
                                                      serializedRaeFile.Length];
        // Magic number
        Buffer.BlockCopy(RaeFileSettings.MagicNumberWithVersion, 0, jalsavoAppearanceElementsFile, 0, RaeFileSettings.MagicNumberWithVersion.Length);
        // Container
        Buffer.BlockCopy(headerCborWithEscapeSequence, 0, jalsavoAppearanceElementsFile, RaeFileSettings.MagicNumberWithVersion.Length, headerCborWithEscapeSequence.Length);
        // Data
        Buffer.BlockCopy(serializedRaeFile, 0, jalsavoAppearanceElementsFile, RaeFileSettings.MagicNumberWithVersion.Length + headerCborWithEscapeSequence.Length, serializedRaeFile.Length);

        return (results, jalsavoAppearanceElementsFile);
    }

    // Produces the minimal RAE Json string from a list of measurements
    public Task<(IEnumerable<ExportResult>, string?)> ExportMeasurementsToJsonString(
        IEnumerable<MeasurementComponentMetaTuple> componentMetaTuple,
        RaeJsonExportOptions options)
    {
        var dtoList = new List<MeasurementComponentMetaTupleGenericDto>();
        var results = new List<ExportResult>();

        foreach (var componentMetadataTuple in componentMetaTuple)
        {
            var result = new ExportResult
            {
                MeasurementIdentifier = componentMetadataTuple.Meta.Identifier,
            };

            try
            {
                var dto = componentMetadataTuple.ToGenericDto();
                dtoList.Add(dto);

                result.Successful = true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "RAE export of a measurement failed.");

                result.Successful = false;
                result.Exception = e;
            }

            results.Add(result);
        }

        var jsonFile = new RaeJsonFile
        {
            Format = "MeasurementComponentMetaTuple[]",
            Version = 1,
            Data = dtoList,
            DataContainer = "json",
        };

        // Unlike the binary path, this envelope sets no compression, hash or size, and the DTOs
        // are serialized in place rather than as dictionaries.
        var json = JsonConvert.SerializeObject(jsonFile);

        // The work here is synchronous, so the pair is wrapped in a completed task to fit the
        // async signature.
        return Task.FromResult<(IEnumerable<ExportResult>, string?)>((results, json));
    }
}
