using Jalsavo.SeltaVex.Licensing;

namespace Zalralix.Services;

/// <summary>
/// Display-safe projection of an installed <see cref="Token" /> plus its validation status.
/// </summary>
/// <param name="Token">The raw base64 token string.</param>
/// <param name="Name">The token label.</param>
/// <param name="Type">The token type, commonly <c>Feature</c>.</param>
/// <param name="TargetId">The target identifier resolved from the token type (e.g. a feature name).</param>
/// <param name="TokenIdentifier">The unique token identifier GUID.</param>
/// <param name="ValidUntil">The undecorated UTC expiry, or <c>null</c> when indefinite.</param>
/// <param name="Status">The overall validation status.</param>
/// <param name="IsRedundant">Whether the token duplicates an entitlement the machine already has.</param>
/// <param name="SerialNumber">Hardware serial number baked into the token, if any.</param>
/// <param name="HardwareId">Hardware identifier baked into the token, if any.</param>
/// <param name="HostId">Host computer identifier baked into the token, if any.</param>
/// <param name="LicenseeCompany">Licensee company name baked into the token, if any.</param>
/// <param name="LicenseeUser">Licensee user name baked into the token, if any.</param>
public record LicenceInfo(
	string Token,
	string Name,
	string Type,
	string TargetId,
	string TokenIdentifier,
	DateTimeOffset? ValidUntil,
	TokenStatus Status,
	bool IsRedundant,
	string? SerialNumber,
	string? HardwareId,
	string? HostId,
	string? LicenseeCompany,
	string? LicenseeUser)
{
	/// <summary>Whether the token is currently valid for use.</summary>
	public bool IsValid => Status == TokenStatus.Valid;

	/// <summary>Whole days until expiry (rounded up), or <c>0</c> when already expired or indefinite.</summary>
	public int DaysLeft => ValidUntil is { } until
		? Math.Max(0, (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalDays))
		: 0;
}
