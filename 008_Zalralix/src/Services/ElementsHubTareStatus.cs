/*
 * Holds whether the hub is tared, when it was, and whether that tare is old.
 */
namespace Zalralix.Services
{
	/// <summary>
	/// IsOld is false unless a caller sets it.
	/// </summary>
	public record ElementsHubTareStatus(bool IsTared, DateTimeOffset? TaredAt, bool IsOld = false);
}
