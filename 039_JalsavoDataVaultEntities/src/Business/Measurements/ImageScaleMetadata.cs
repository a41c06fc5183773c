/*
 * Immutable record carrying a single millimetres-per-pixel scale, settable only during object
 * initialization.
 */
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

public record ImageScaleMetadata
{
    /// <summary>
    /// MillimetersPerPixel (double)
    /// </summary>
    public double MillimetersPerPixel { get; init; }
}
