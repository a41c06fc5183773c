using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// A value is Pass inside warning bounds, Warning inside error bounds, Fail outside them.
/// </summary>
public static class VerdictClassifier
{
	/// <summary>
	/// The bounds are offsets from Value, and both ends are inclusive. With Value 10, warning
	/// offsets 1/1 and error offsets 2/2, 11 passes, 11.5 warns and 12.1 fails.
	/// </summary>
	public static JobVerdict Classify(ToleranceValue tolerance, double value)
	{
		var center = tolerance.Value;

		if (value >= center - tolerance.WarningLower && value <= center + tolerance.WarningUpper)
		{
			return JobVerdict.Pass;
		}

		// This test only runs when the value lies outside the warning band.
		if (value >= center - tolerance.ErrorLower && value <= center + tolerance.ErrorUpper)
		{
			return JobVerdict.Warning;
		}

		return JobVerdict.Fail;
	}

	/// <summary>
	/// Pass &lt; Warning &lt; Fail; a null candidate never overrides a non-null current.
	/// </summary>
	public static JobVerdict? Worse(JobVerdict? current, JobVerdict? candidate)
	{
		if (current is null) return candidate;
		if (candidate is null) return current;
		// This relies on the enum's numeric order, Pass < Warning < Fail. Reordering its members
		// changes the result.
		return (JobVerdict)Math.Max((int)current.Value, (int)candidate.Value);
	}
}
