using System.Collections.Generic;
using System.Linq;

namespace Zalralix.Services;

public sealed record GonioRanges(IReadOnlyList<(double, double)> Gloss,
    IReadOnlyList<(double, double)> Haze, IReadOnlyList<(double, double)> Compensation)
{
    /// <summary>
    /// Yields gloss, then haze, then compensation ranges, in that order.
    /// </summary>
    public IEnumerable<(double, double)> All => Gloss.Concat(Haze).Concat(Compensation);
}
