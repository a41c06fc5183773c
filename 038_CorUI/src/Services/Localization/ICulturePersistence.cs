namespace CorUI.Services.Localization
{
    /// <summary>
    /// Saves the active culture to the shell's settings.
    /// </summary>
    public interface ICulturePersistence
    {
        /// <summary>
        /// Persists a culture name so it can be restored on the next start.
        /// </summary>
        void SaveCulture(string cultureName);
    }
}
