namespace Zalralix.NativeCore
{
    /// <summary>Application-wide events the host raises.</summary>
    public static class AppEvents
    {
        /// <summary>Raised once when the application shuts down, before its host stops.</summary>
        public static event Action OnShutdown;

        public static void RaiseShutdownEvent() => OnShutdown?.Invoke();
    }
}
