using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions
{
	/// <summary>
	/// Describes one calibration of a device.
	/// </summary>
	public record DeviceCalibrationDefinitionV1Dto
	{
		/// <summary>
		/// Calibration identifier.
		/// </summary>
		public required string Identifier { get; init; }
		/// <summary>
		/// Calibration title.
		/// </summary>
		public string Title { get; init; }
		/// <summary>
		/// Calibration category.
		/// </summary>
		public string Category { get; init; }
		/// <summary>
		/// Calibration description.
		/// </summary>
		public string Description { get; init; }
		/// <summary>
		/// Calibration parameters.
		/// </summary>
		public List<DeviceCommandParameterDefinitionV1Dto> Parameters { get; init; }
	}
}
