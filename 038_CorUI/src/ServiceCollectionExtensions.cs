using CorUI.Services;

using CorUI.Services.Alert;
using CorUI.Services.Dialog;
using Microsoft.Extensions.DependencyInjection;
using CorUI.Services.Window;
using CorUI.Services.ViewStorage;
using CorUI.Services.Errors;
using CorUI.Services.Localization;

namespace CorUI
{
    /// <summary>
    /// Extension methods for registering CorUI services in the dependency injection container.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers CorUI services for web applications (non-native scenarios).
        /// </summary>
        /// <param name="services">The service collection</param>
        /// <returns>The service collection for chaining</returns>
        public static IServiceCollection AddCorUIWeb(this IServiceCollection services)
        {
            // Register scoped window context
            services.AddWindowContext();

            // Image renderer - scoped
            services.AddScoped<ImageRenderer>();

            // Web alert service - scoped
            services.AddScoped<IAlertService, WebAlertService>();

            // Register WebWindowService for web-based window management
            services.AddSingleton<WebWindowService>();
            
            // Also register as IWindowService
            services.AddSingleton<IWindowService>(sp => 
                sp.GetRequiredService<WebWindowService>());

            // File picker service - null implementation
            services.AddSingleton<IFilePickerService, NullFilePickerService>();

            // Registers the icon services from InfiniLore.Lucide, which the web host uses as well
            // as the native ones.
            services.AddLucideIcons();

            services.AddCultureSwitcher();

            // View storage - singleton
            services.AddSingleton<CorUI.Services.ViewStorage.IViewStorage, WebViewStorage>();

            // External link service - scoped
            services.AddScoped<IExternalLinkService, WebExternalLinkService>();

            // Dialog service - singleton
            services.AddSingleton<IDialogService>(sp => 
                sp.GetRequiredService<WebDialogService>());
            
            // Registration order does not matter here. The IDialogService factory above resolves
            // WebDialogService only when first requested, so both service types share one
            // singleton, just as IWindowService shares WebWindowService.
            services.AddSingleton<WebDialogService>();

            // Registered on all three hosting paths.
            services.AddSingleton<DialogDismissal>();

            return services;
        }
        
        /// <summary>
        /// Registers CorUI services for native applications.
        /// </summary>
        /// <typeparam name="T">The application type that implements ICorUIApplication</typeparam>
        /// <param name="services">The service collection</param>
        /// <param name="options">BlazorWebView configuration options</param>
        public static IServiceCollection AddCorUINative<T>(this IServiceCollection services, BlazorWebViewOptions options) where T : class, ICorUIApplication
        {
            services.AddWindowContext();
            services.AddLucideIcons();
            services.AddCultureSwitcher();
            // T is registered only as ICorUIApplication. Resolving T directly is not covered by
            // this registration.
            services.AddSingleton<ICorUIApplication, T>();
            services.AddSingleton<DialogDismissal>();
            services.AddSingleton<IUnhandledUiErrorService, UnhandledUiErrorService>();
            // The caller's options object itself becomes the singleton, so later changes to it are
            // visible to every consumer.
            services.AddSingleton(options);
            return services;
        }

        /// <summary>
        /// Registers CorUI services for native interop applications.
        /// </summary>
        /// <param name="services">The service collection</param>
        /// <param name="options">BlazorWebView configuration options</param>
        public static IServiceCollection AddCorUINativeInterop(this IServiceCollection services, BlazorWebViewOptions options)
        {
            // The native paths register no IWindowService, IDialogService or IAlertService here.
            services.AddWindowContext();
            services.AddLucideIcons();
            services.AddCultureSwitcher();
            services.AddSingleton<DialogDismissal>();
            services.AddSingleton<IUnhandledUiErrorService, UnhandledUiErrorService>();
            services.AddSingleton(options);
            return services;
        }

		private static IServiceCollection AddWindowContext(this IServiceCollection services)
		{
			services.AddScoped<WindowContext>();
			// Forwarding the registration makes IWindowContext and WindowContext resolve to the
			// same instance within a scope, instead of two separate ones.
			services.AddScoped<IWindowContext>(sp => sp.GetRequiredService<WindowContext>());
			return services;
		}

		private static IServiceCollection AddCultureSwitcher(this IServiceCollection services)
		{
			// GetService returns null when no ICulturePersistence is registered. None is
			// registered here, so CultureSwitcher receives null unless the host adds one.
			services.AddSingleton<ICultureSwitcher>(sp => new CultureSwitcher(sp.GetService<ICulturePersistence>()));
			return services;
		}
    }
}
