namespace Zalralix.Services.Ai.Analysis;

/// <summary>Process capability of a series of values against the given limits.</summary>
public sealed record Capability(
    int Count,
    double Mean,
    double OverallSigma,
    double? WithinSigma,
    double? Cp,
    double? Cpk,
    double? Pp,
    double? Ppk,
    int BelowLower,
    int AboveUpper,
    double ExpectedPpmOutside);
