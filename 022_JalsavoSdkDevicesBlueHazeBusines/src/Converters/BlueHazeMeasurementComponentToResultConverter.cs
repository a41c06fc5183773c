/*
 * Binds the shared measurement-to-result conversion to BlueHazeResultDto, handing the base a
 * BlueHazeMetadataAdapter to read property metadata.
 */
using Jalsavo.Sdk.Devices.Business.Converters;
using Jalsavo.Sdk.Devices.BlueHaze.Models;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business.Converters;

public sealed class BlueHazeMeasurementComponentToResultConverter : MeasurementComponentToResultConverterBase<BlueHazeResultDto>
{
	public BlueHazeMeasurementComponentToResultConverter()
		: base(new BlueHazeMetadataAdapter())
	{
	}
}
