namespace Zalralix.Services;

/// <summary>
/// Whether the first start sequence has been completed on this device.
/// </summary>
public interface IFirstStartService
{
    /// <summary>
    /// Turns true through MarkCompleted.
    /// </summary>
    bool IsCompleted { get; }

    /// <summary>Marks the first start sequence as completed. Does nothing when it already is.</summary>
    void MarkCompleted();
}
