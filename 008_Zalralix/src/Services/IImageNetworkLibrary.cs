namespace Zalralix.Services;

/// <summary>
/// The image analyses this installation can analyse with.
/// </summary>
public interface IImageNetworkLibrary
{
    /// <summary>
    /// Fires when the library has changed outside this app window, so an open
    /// page can repaint.
    /// </summary>
    event Action Changed;

    /// <summary>Every image analysis this installation has.</summary>
    IReadOnlyList<OnnxNetworkDescription> Networks { get; }

    /// <summary>The image analysis with this id, or null.</summary>
    OnnxNetworkDescription Find(string id);

    /// <summary>Where the image analysis with this id is stored.</summary>
    string PathOf(string id);

    /// <summary>
    /// Copies an image analysis file into this installation's own library and
    /// returns its description.
    /// </summary>
    Task<OnnxNetworkDescription> Import(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an image analysis file from this installation's library. The
    /// caller is responsible for checking nothing still references it first.
    /// </summary>
    Task Remove(string id);
}
