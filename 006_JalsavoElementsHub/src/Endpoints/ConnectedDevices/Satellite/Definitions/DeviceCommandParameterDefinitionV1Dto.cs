using System;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions
{
	/// <summary>
	/// Describes one command parameter. Key and Type must be set when an instance is created;
	/// Description and Unit may be left null.
	/// </summary>
	public record DeviceCommandParameterDefinitionV1Dto
	{
		/// <summary>
		/// Parameter key.
		/// </summary>
		public required string Key { get; init; }
		/// <summary>
		/// Parameter type.
		/// </summary>
		public required string Type { get; init; }
		/// <summary>
		/// Parameter description.
		/// </summary>
		public string Description { get; init; }
		/// <summary>
		/// Parameter unit.
		/// </summary>
		public string Unit { get; init; }
	}
}
