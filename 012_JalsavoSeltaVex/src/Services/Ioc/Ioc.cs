using Microsoft.Extensions.DependencyInjection;

namespace Jalsavo.SeltaVex.Services.Ioc
{
    /// <summary>
    /// Static access to the application's service provider, for code that is not built by it.
    /// </summary>
    public static class Ioc
    {
        private static IServiceProvider? serviceProvider;

        /// <summary>
        /// Sets the service provider to resolve from.
        /// </summary>
        public static void Initialize(IServiceProvider provider) => serviceProvider = provider;

        /// <summary>
        /// Resolves a registered service; throws when it is not registered or <see cref="Initialize"/> was not called.
        /// </summary>
        public static T Resolve<T>() where T : notnull
            => (serviceProvider ?? throw new InvalidOperationException("Ioc is not initialized.")).GetRequiredService<T>();

        /// <summary>
        /// Resolves a service, or returns null when it is not available.
        /// </summary>
        public static T? TryResolve<T>() where T : class => serviceProvider?.GetService<T>();
    }
}
