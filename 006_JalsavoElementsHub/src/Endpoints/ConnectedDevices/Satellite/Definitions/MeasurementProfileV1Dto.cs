using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions
{
	/// <summary>
	/// Describes a measurement profile with its licence state. Record equality compares
	/// MetricGroupKeys by list reference, so two profiles with equal keys held in separate lists
	/// are not equal. Description, RequiredLicenceModuleId and LicenceExpiresAt may be null.
	/// </summary>
	public record MeasurementProfileV1Dto
	{
		/// <summary>
		/// Profile identifier.
		/// </summary>
		public required string Identifier { get; init; }
		/// <summary>
		/// Profile title.
		/// </summary>
		public required string Title { get; init; }
		/// <summary>
		/// Profile description.
		/// </summary>
		public string Description { get; init; }
		/// <summary>
		/// Measurement key.
		/// </summary>
		public required string MeasurementKey { get; init; }
		/// <summary>
		/// Metric group keys used by the profile.
		/// </summary>
		public required List<string> MetricGroupKeys { get; init; }
		/// <summary>
		/// Required licence module identifier for the profile, if any.
		/// </summary>
		public string RequiredLicenceModuleId { get; init; }
		/// <summary>
		/// Indicates whether the profile is available under the current licence set.
		/// </summary>
		public required bool IsLicensed { get; init; }
		/// <summary>
		/// Licence status for the profile.
		/// </summary>
		public required string LicenceStatus { get; init; }
		/// <summary>
		/// Licence expiry if the profile is temporarily licensed.
		/// </summary>
		public DateTimeOffset? LicenceExpiresAt { get; init; }
	}
}
