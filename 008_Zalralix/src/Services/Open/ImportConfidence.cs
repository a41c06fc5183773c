/*
 * Three levels of import confidence; Certain is the zero default.
 */
namespace Zalralix.Services.Open;

public enum ImportConfidence
{
    Certain,
    Possible,
    None
}
