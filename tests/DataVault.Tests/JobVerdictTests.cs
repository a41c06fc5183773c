/*
 * Tests VerdictClassifier and JobEvaluator.EvaluateRule on small gloss data sets. Readings turns
 * each value into one reading named m0, m1 and so on, with a single gloss metric. NoReference
 * resolves no reference tolerance.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace DataVault.Tests;

public class JobVerdictTests
{
    private static List<JobReading> Readings(params double[] values) =>
        values.Select((value, i) => new JobReading($"m{i}", new Dictionary<string, double> { ["gloss"] = value })).ToList();

    private static ReferenceTolerance? NoReference(string id) => null;

    /// <summary>
    /// With reference 10, warning bands of 1 and error bands of 2, 11 sits on the warning edge and
    /// passes, and 11.5 warns. 12.1 is past 12 and fails, and 8.0, on the error edge, only warns.
    /// </summary>
    [Theory]
    [InlineData(11.0, JobVerdict.Pass)]
    [InlineData(11.5, JobVerdict.Warning)]
    [InlineData(12.1, JobVerdict.Fail)]
    [InlineData(8.0, JobVerdict.Warning)]
    public void Tolerance_bands_classify_around_the_reference_value(double value, JobVerdict expected)
    {
        var tolerance = new ToleranceValue { Value = 10, WarningLower = 1, WarningUpper = 1, ErrorLower = 2, ErrorUpper = 2 };

        Assert.Equal(expected, VerdictClassifier.Classify(tolerance, value));
    }

    [Fact]
    public void Worse_keeps_the_more_severe_verdict_and_ignores_missing_ones()
    {
        Assert.Equal(JobVerdict.Fail, VerdictClassifier.Worse(JobVerdict.Fail, JobVerdict.Warning));
        Assert.Equal(JobVerdict.Warning, VerdictClassifier.Worse(null, JobVerdict.Warning));
        Assert.Equal(JobVerdict.Pass, VerdictClassifier.Worse(JobVerdict.Pass, null));
    }

    [Fact]
    public void Each_rule_reports_the_reading_farthest_outside_its_limits()
    {
        var rule = new AcceptanceRule { RuleId = "r", MetricId = "gloss", Statistic = RuleStatistic.Each, Lower = 0, Upper = 10 };

        // With the Each statistic, 12 is farthest above the upper limit of 10, so it is reported
        // with a Fail, while the count covers all four readings.
        var result = JobEvaluator.EvaluateRule(rule, "n", Readings(5, 11, 12, 9), NoReference);

        Assert.Equal(JobVerdict.Fail, result.Verdict);
        Assert.Equal(12, result.Value);
        Assert.Equal(4, result.Count);
    }

    [Fact]
    public void Limits_scale_with_the_header_size_and_withhold_a_verdict_without_it()
    {
        var rule = new AcceptanceRule
        {
            RuleId = "r", MetricId = "gloss", Statistic = RuleStatistic.Mean, Lower = 0.1, Upper = 0.3, ScaleFieldId = "size"
        };

        // The header value 2,0 is read as 2, doubling the limits to 0.2 and 0.6, so the mean 0.5
        // passes.
        var scaled = JobEvaluator.EvaluateRule(rule, "n", Readings(0.5, 0.5), NoReference,
                                               new Dictionary<string, string> { ["size"] = "2,0" });
        // Without the scale field there is neither a verdict nor a limit.
        var unscaled = JobEvaluator.EvaluateRule(rule, "n", Readings(0.5, 0.5), NoReference);

        Assert.Equal(JobVerdict.Pass, scaled.Verdict);
        Assert.Equal(0.6, scaled.Upper!.Value, 9);
        Assert.Null(unscaled.Verdict);
        Assert.Null(unscaled.Upper);
    }

    [Fact]
    public void A_rule_without_limits_takes_them_from_its_reference()
    {
        var reference = new ReferenceTolerance
        {
            Identifier = "ref",
            Values = { ["gloss"] = new ToleranceValue { Value = 5, ErrorLower = 0.2, ErrorUpper = 0.3, WarningLower = 0.1, WarningUpper = 0.1 } }
        };
        var rule = new AcceptanceRule { RuleId = "r", MetricId = "gloss", Statistic = RuleStatistic.Mean, ReferenceId = "ref" };

        // The reference gives limits 5 - 0.2 = 4.8 and 5 + 0.3 = 5.3. The mean 5.2 is inside them
        // but beyond the warning edge of 5.1, so it warns.
        var result = JobEvaluator.EvaluateRule(rule, "n", Readings(5.2), id => id == "ref" ? reference : null);

        Assert.Equal(JobVerdict.Warning, result.Verdict);
        Assert.Equal(4.8, result.Lower!.Value, 9);
        Assert.Equal(5.3, result.Upper!.Value, 9);
    }

    [Fact]
    public void Too_few_readings_leave_the_rule_unjudged()
    {
        var rule = new AcceptanceRule { RuleId = "r", MetricId = "gloss", Statistic = RuleStatistic.Mean, Upper = 1, MinReadings = 3 };

        // Two readings fall short of MinReadings 3, so there is no verdict, but the rule's limit
        // is still reported.
        var result = JobEvaluator.EvaluateRule(rule, "n", Readings(5, 5), NoReference);

        Assert.Null(result.Verdict);
        Assert.Equal(1, result.Upper);
    }
}
