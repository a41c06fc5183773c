namespace CorUI.Services.ViewStorage
{
    /// <summary>
    /// Optional synchronous fast-path for the backend's lock-free snapshot.
    /// Backends without a trusted snapshot can omit this interface.
    /// </summary>
    public interface IImmediateViewStorage
    {
        /// <summary>
        /// Returns false when the snapshot has no value, so callers should fall back to the async
        /// IViewStorage.
        /// </summary>
        bool TryGetBool(string key, out bool value);

        bool TryGetFloat(string key, out float value);
    }
}
