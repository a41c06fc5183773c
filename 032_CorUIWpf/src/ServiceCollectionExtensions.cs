/*
 * Registers the WPF host's services with a dependency-injection container, all as singletons, and
 * returns the same collection so calls can chain.
 */
using CorUI.Services;
using CorUI.Services.Alert;
using CorUI.Services.Dialog;
using CorUI.Services.Keychain;
using CorUI.Services.ViewStorage;
using CorUI.Services.Window;
using Microsoft.Extensions.DependencyInjection;

namespace CorUI.Wpf
{
	public static class ServiceCollectionExtensions
	{
		public static IServiceCollection AddWpf(this IServiceCollection services, string? viewStoragePath = null)
		{
			// One instance is registered under both storage interfaces, so both resolve to the
			// same object and share its state.
			var viewStorage = new WpfViewStorage(viewStoragePath);

			return services
				.AddSingleton<IViewStorage>(viewStorage)
				.AddSingleton<IImmediateViewStorage>(viewStorage)
				.AddBlazorWebView()
				.AddSingleton<WebView2HostingService>()
				.AddSingleton<WpfWindowService>()
				.AddSingleton<IWindowService>((sp) => sp.GetRequiredService<WpfWindowService>())
				.AddSingleton<IActiveWindowTracker>((sp) => sp.GetRequiredService<WpfWindowService>())
				.AddSingleton<WebDialogService>()
				.AddSingleton<IDialogService>((sp) => sp.GetRequiredService<WebDialogService>())
				.AddSingleton<IFilePickerService, WpfFilePickerService>()
				.AddSingleton<IExternalLinkService, WpfExternalLinkService>()
				.AddSingleton<IKeychainService, WpfKeychainService>()
				.AddSingleton<IAlertService, WpfAlertService>();
		}
	}
}
