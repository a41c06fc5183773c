using Jalsavo.Sdk.Devices.Business.Converters;
using Jalsavo.Sdk.Devices.Id.Models;

namespace Jalsavo.Sdk.Devices.Id.Business.Converters
{
	/// <summary>
	/// Converter for the Id measurement result DTO.
	/// </summary>
	public sealed class IdMeasurementComponentToResultConverter
		: MeasurementComponentToResultConverterBase<IdCompositeResultDto>
	{
		public IdMeasurementComponentToResultConverter()
			: base(new IdMetadataAdapter())
		{
		}
	}
}
