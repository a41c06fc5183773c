/*
 * Pairs a lower and an upper bound in an immutable positional record.
 */
namespace Jalsavo.Sdk.Porter.Business;

public record ToleranceRange(double Lower, double Upper);
