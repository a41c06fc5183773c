/*
 * Holds gloss, haze and compensation low/high ranges, and All yields them as one sequence in that
 * order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services;

public sealed record GonioRanges(IReadOnlyList<(double Low, double High)> Gloss,
    IReadOnlyList<(double Low, double High)> Haze, IReadOnlyList<(double Low, double High)> Compensation)
{
    public IEnumerable<(double Low, double High)> All => Gloss.Concat(Haze).Concat(Compensation);
}
