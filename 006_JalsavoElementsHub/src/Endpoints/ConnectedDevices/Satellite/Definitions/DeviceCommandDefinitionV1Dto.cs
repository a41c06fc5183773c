using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions
{
	/// <summary>
	/// Describes one command or measurement trigger of a device.
	/// </summary>
	public record DeviceCommandDefinitionV1Dto
	{
		/// <summary>
		/// Command identifier.
		/// </summary>
		public required string Identifier { get; init; }
		/// <summary>
		/// Command title.
		/// </summary>
		public string Title { get; init; }
		/// <summary>
		/// Command category.
		/// </summary>
		public string Category { get; init; }
		/// <summary>
		/// Command description.
		/// </summary>
		public string Description { get; init; }
		/// <summary>
		/// Command parameters.
		/// </summary>
		public List<DeviceCommandParameterDefinitionV1Dto> Parameters { get; init; }
	}
}
