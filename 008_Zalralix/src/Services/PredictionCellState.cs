/*
 * Two prediction cell states: Pending or NoImage.
 */
namespace Zalralix.Services;

public enum PredictionCellState
{
    Pending,
    NoImage
}
