using System.Net;
using System.Linq;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Licensing;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.Licensing;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Resolves and validates a measurement request on a device.</summary>
[AutomaticInterface.GenerateAutomaticInterface]
public sealed class MeasurementRequestResolver : IMeasurementRequestResolver
{
	public MeasurementRequestResolver
	(
	    ILicenceService licenceService,
	    IMicroscopeImageLicenceGuard microscopeLicenceGuard
	)
	{
		_licenceService = licenceService;
		_microscopeLicenceGuard = microscopeLicenceGuard;
	}

	/// <inheritdoc/>
	public async Task<(ResolvedMeasurementRequest? Request, MeasurementRequestRefusal? Refusal)> Resolve
	(
	    Device device,
	    string measurementKey,
	    string? profileId,
	    IReadOnlyList<DeviceOperationParameter>? parameters
	)
	{
		// Instruments that need a configuration accept no measurement while they have none.
		if (device.RequiresConfiguration && device.HasConfiguration == false)
		{
			return Refuse
			(
			    HttpStatusCode.FailedDependency,
			    ErrorCodes.E118MeasurementNeedsConfiguration,
			    $"The instrument \"{device.SerialNumber}\" has no configuration: import its configuration file first."
			);
		}

		// A measurement is refused outright when the captures of the device are not licensed.
		string? imageDenialReason = _microscopeLicenceGuard.GetDenialReason(device);
		if (imageDenialReason is not null)
		{
			return Refuse
			(
			    HttpStatusCode.Forbidden,
			    ErrorCodes.E81DeviceImagesNotLicensed,
			    $"Captures of the device \"{device.Identifier}\" are not licensed ({imageDenialReason})."
			);
		}
		// Copied into a list because the profiles are searched once per requested parameter and
		// value.
		List<MeasurementProfile> profiles = [.. await device.GetMeasurementProfiles()];
		// A null parameter list is treated as empty.
		List<DeviceOperationParameter> resolvedParameters = [.. parameters ?? []];

		// A blank or whitespace-only profile identifier counts as no profile, and the parameter
		// licence check runs instead.
		if (string.IsNullOrWhiteSpace(profileId) == false)
		{
			MeasurementProfile? profile = profiles.FirstOrDefault
			(
			    candidate => string.Equals(candidate.Identifier, profileId, StringComparison.OrdinalIgnoreCase)
			);
			if (profile is null)
			{
				return Refuse
				(
				    HttpStatusCode.NotFound,
				    ErrorCodes.E59MeasurementProfileNotFound,
				    $"The measurement profile \"{profileId}\" was not found in the available profiles of the device \"{device.Identifier}\"."
				);
			}

			// A profile that needs a licence module is refused when that module is not licensed for the device;
			// otherwise its parameters replace the requested ones with the same key.
			if (profile.RequiredLicenceModuleId is Guid requiredLicenceModuleId)
			{
				LicenceModuleStatus moduleStatus = _licenceService.GetModuleStatus(requiredLicenceModuleId, device);
				if (moduleStatus.IsLicensed == false)
				{
					return Refuse
					(
					    HttpStatusCode.Forbidden,
					    ErrorCodes.E60MeasurementProfileNotLicensed,
					    $"The measurement profile \"{profile.Identifier}\" is not licensed for the device \"{device.Identifier}\" ({moduleStatus.Reason})."
					);
				}
			}
			// The profile decides which trigger runs, replacing the requested measurement key.
			measurementKey = profile.MeasurementKey;
			HashSet<string> profileParameterKeys = profile.Parameters.Select(parameter => parameter.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// The profile's parameters are appended after the requested ones with other keys, so a
			// requested key such as "gain" is dropped when the profile also sets "gain", in any
			// letter case.
			resolvedParameters =
			[
			    .. resolvedParameters.Where(parameter => profileParameterKeys.Contains(parameter.Key) == false),
			    .. profile.Parameters
			];
		}
		else if (IsPantoraUnit(device) == false)
		{
			// Without a profile, every requested parameter value must be one that a licensed
			// measurement profile of the device lists. A Pantora unit is not checked this way.
			List<string>? unlicensed = UnlicensedItems(device, profiles, resolvedParameters);
			if (unlicensed is not null && unlicensed.Count > 0)
			{
				return Refuse
				(
				    HttpStatusCode.Forbidden,
				    ErrorCodes.E85MeasurementParameterNotLicensed,
				    $"Not licensed for the device \"{device.Identifier}\": {string.Join(", ", unlicensed)}. Install the licence of a measurement profile that contains them, or measure with a licensed profile."
				);
			}
		}
		// The trigger is looked up only after licensing passes, so a refused request never needs
		// the device's triggers.
		IEnumerable<DeviceCommandDefinition> availableTriggers = await device.GetMeasurementTriggers();
		IEnumerable<DeviceCommandDefinition> triggers = availableTriggers;
		DeviceCommandDefinition? trigger = triggers.FirstOrDefault
		(
		    definition => string.Equals(definition.Identifier, measurementKey, StringComparison.OrdinalIgnoreCase)
		);
		// Also reached when a profile's own measurement key has no matching trigger on the device.
		if (trigger is null)
		{
			return Refuse
			(
			    HttpStatusCode.NotFound,
			    ErrorCodes.E15MeasurementTriggerNotFound,
			    $"The measurement trigger \"{measurementKey}\" was not found in the available triggers of the device \"{device.Identifier}\"."
			);
		}
		// A success returns a null refusal; every refusal returns a null request.
		return (new ResolvedMeasurementRequest(trigger, resolvedParameters), null);
	}

	/// <summary>
	/// Whether the capture unit is a Pantora: a device of the Aesthetix class whose serial number starts with "PAX".
	/// </summary>
	public static bool IsPantoraUnit(Device device) => string.Equals(device.DeviceClass, "aesthetix", StringComparison.OrdinalIgnoreCase) && device.SerialNumber.StartsWith("PAX", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The requested parameter values, as "key=value", that no licensed measurement profile of the device lists.
	/// </summary>
	/// <remarks>
	/// Only parameters that some profile lists as a list of values are checked; values are compared case-insensitively.
	/// </remarks>
	private List<string> UnlicensedItems
	(
	    Device device,
	    IReadOnlyList<MeasurementProfile> profiles,
	    IReadOnlyList<DeviceOperationParameter> parameters
	)
	{
		List<string> items = [];
		Dictionary<MeasurementProfile, bool> licensedProfiles = [];
		foreach (DeviceOperationParameter parameter in parameters)
		{
			// For each profile, takes the values of its parameter with the same key,
			// case-insensitively; profiles that lack the key, or hold a single string or
			// non-sequence value, drop out here.
			List<(MeasurementProfile Profile, List<string>? Values)> profilesWithTheParameter = [.. profiles.Select(profile => (Profile: profile, Values: ListItems(profile.Parameters.FirstOrDefault(candidate => string.Equals(candidate.Key, parameter.Key, StringComparison.OrdinalIgnoreCase))?.Value))).Where(entry => entry.Values is not null)];
			// A parameter that no profile lists as a list of values is not checked at all, so it
			// can never make a request unlicensed.
			if (profilesWithTheParameter.Count == 0)
			{
				continue;
			}
			// A string value is checked as one item; a sequence is checked item by item, and any
			// other value yields no items and so is never reported.
			foreach (string value in parameter.Value is string single ? [single] : (ListItems(parameter.Value) ?? []))
			{
				// A value passes only when one and the same profile both lists it and is licensed;
				// a licensed profile listing other values does not help.
				if (profilesWithTheParameter.Any(entry => entry.Values!.Contains(value, StringComparer.OrdinalIgnoreCase) && WithLicence(entry.Profile)) == false)
				{
					items.Add($"{parameter.Key}={value}");
				}
			}
		}
		return items;

		// A profile that needs no licence module is always usable.
		bool WithLicence(MeasurementProfile profile)
		{
			if (profile.RequiredLicenceModuleId is not Guid moduleId)
			{
				return true;
			}
			// Caches one licence lookup per profile for this call, so a profile met by several
			// parameters or values asks the licence service only once.
			if (licensedProfiles.TryGetValue(profile, out bool licensed) == false)
			{
				licensed = _licenceService.GetModuleStatus(moduleId, device).IsLicensed;
				licensedProfiles[profile] = licensed;
			}
			return licensed;
		}
	}

	/// <summary>The values of a parameter that carries a list of them, <see langword="null"/> if it is a string or not a sequence.</summary>
	private static List<string>? ListItems(object? value)
	{
		// A string is itself a sequence of characters, so it is excluded first to keep it from
		// being split into single characters.
		return (value is not null and not string) && value is System.Collections.IEnumerable sequence ? sequence.Cast<object?>().Select
		(
		    static item => item?.ToString()
		).OfType<string>().ToList() : null;
	}

	private static (ResolvedMeasurementRequest? Request, MeasurementRequestRefusal? Refusal) Refuse
	(
	    HttpStatusCode status,
	    ErrorCodes code,
	    string message
	)
	{
		return (null, new MeasurementRequestRefusal(status, code, message));
	}

	private readonly ILicenceService _licenceService;

	private readonly IMicroscopeImageLicenceGuard _microscopeLicenceGuard;
}
