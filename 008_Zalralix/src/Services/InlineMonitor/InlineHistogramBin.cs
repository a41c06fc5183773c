namespace Zalralix.Services.InlineMonitor;

/// <summary>One bin of a histogram: the range from <c>From</c> to <c>To</c> and the number of values in it.</summary>
public sealed record InlineHistogramBin(double From, double To, int Count);
