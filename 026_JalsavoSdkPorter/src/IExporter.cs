/*
 * Declares the two async exports of measurement tuples. Each returns the per-measurement results
 * together with the produced output: a byte array for the binary options and a string for the JSON
 * options.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.Sdk.Porter;

public interface IExporter
{
    Task<(IEnumerable<ExportResult>, byte[])> ExportMeasurementsToByteArray(IEnumerable<MeasurementComponentMetaTuple> componentMetaTuple, RaeBinaryExportOptions options);
    Task<(IEnumerable<ExportResult>, string)> ExportMeasurementsToJsonString(IEnumerable<MeasurementComponentMetaTuple> componentMetaTuple, RaeJsonExportOptions options);
}
