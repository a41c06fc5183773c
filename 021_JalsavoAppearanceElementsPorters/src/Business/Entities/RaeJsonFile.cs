/*
 * Versioned JSON document record holding a format, a version, a data container name, and a list of
 * measurement component meta tuples as its data.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Jalsavo.AppearanceElements.Porters.Business.Entities;

public record RaeJsonFile
{
    public required string Format { get; set; }
    public required int Version { get; set; }
    public required string DataContainer { get; set; }
    public required List<MeasurementComponentMetaTupleGenericDto> Data { get; set; }
}
