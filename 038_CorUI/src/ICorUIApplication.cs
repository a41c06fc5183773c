namespace CorUI
{
    /// <summary>
    /// Holds a reference to the main CorUI application and its start window.
    /// </summary>
    public interface ICorUIApplication
    {
        /// <summary>
        /// The application's start window.
        /// </summary>
        CorWindow StartWindow { get; }
    }
}
