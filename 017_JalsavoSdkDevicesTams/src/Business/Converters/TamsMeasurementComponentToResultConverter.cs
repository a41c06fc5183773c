using Jalsavo.Sdk.Devices.Business.Converters;
using Jalsavo.Sdk.Devices.Tams.Models;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters;

/// <summary>
/// Tams implementation of the measurement-component → result converter.
/// Plugs in <see cref="TamsMetadataAdapter"/>, which bridges the
/// <see cref="Jalsavo.Sdk.Devices.Business.Attributes.DbInfo"/> /
/// <see cref="Jalsavo.Sdk.Devices.Business.Attributes.DbContainerAttribute"/>
/// metadata onto the shared <see cref="IResultMetadataAdapter"/> contract.
/// </summary>
public sealed class TamsMeasurementComponentToResultConverter
    : MeasurementComponentToResultConverterBase<TamsCompositeResultDto>
{
    /// <summary>
    /// The adapter is stateless, so each converter gets its own instance.
    /// </summary>
    public TamsMeasurementComponentToResultConverter()
        : base(new TamsMetadataAdapter())
    {
    }
}
