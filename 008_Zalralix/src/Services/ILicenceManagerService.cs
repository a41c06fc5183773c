using Jalsavo.SeltaVex.Licensing;

namespace Zalralix.Services;

/// <summary>
/// Installs, lists and validates RilLM-format licences for the machine, backed by
/// <see cref="LicenseManager" />.
/// 
/// <format type="text/markdown"><![CDATA[
/// ## LicenceManagerService
/// 
/// <dl>
///   <dt>Licensing</dt>
///   <dd>A feature is licensed when the store holds a valid token of type <c>Feature</c> whose target
///   id equals the feature id, ignoring case.</dd>
/// </dl>
/// ]]></format>
/// </summary>
public interface ILicenceManagerService
{
	/// <summary>Whether the licence store is reachable; UI gates on this.</summary>
	bool IsAvailable { get; }

	/// <summary>Absolute path of the active licence file, or <c>null</c> when its location is unresolved.</summary>
	string? StorePath { get; }

	/// <summary>Raised after any change to the installed licences so the UI can re-render.</summary>
	event EventHandler? LicencesChanged;

	/// <summary>Every installed licence, valid or not.</summary>
	Task<IReadOnlyList<LicenceInfo>> GetLicences();

	/// <summary>Installs licences from the supplied RilLM files.</summary>
	Task<LicenceImportResult> ImportFiles(IReadOnlyList<string> filePaths);

	/// <summary>Removes one licence by raw token string.</summary>
	Task RemoveLicence(string token);

	/// <summary>
	/// Whether the machine holds a valid <c>Feature</c> token for the given feature id.
	/// </summary>
	async Task<bool> IsFeatureLicensed(string featureId) =>
		(await GetLicences()).Any(licence =>
			licence.IsValid
			&& licence.Type == "Feature"
			&& string.Equals(licence.TargetId, featureId, StringComparison.OrdinalIgnoreCase));

	/// <summary>The id of this machine that licences are bound to; null when the store does not know it.</summary>
	Task<string?> GetHostId();
}
