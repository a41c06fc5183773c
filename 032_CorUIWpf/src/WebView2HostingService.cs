using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace CorUI.Wpf
{
	public sealed class WebView2HostingOptions
	{
		public string? UserDataRoot { get; set; }

		public string? AppVersion { get; set; }
	}

	// Centralizes the app-wide WebView2 CoreWebView2Environment for BlazorWebView
	// and DialogForm. WebView2 binds it to the exact user data folder, so separate
	// environments are only safe when the consumer owns that folder. Lazy creation
	// makes concurrent window startup share one in-flight environment task.
	public sealed class WebView2HostingService
	{
		/// <summary>
		/// The Lazy holds the task, not the environment, so concurrent callers await the same
		/// creation. A failed task stays cached for the life of the service.
		/// </summary>
		private readonly Lazy<Task<CoreWebView2Environment>> _environment;

		// AppVersion makes the HTTP cache follow product updates. When it
		// changes, the cached entries are purged so stale content is not reused.
		public WebView2HostingService(WebView2HostingOptions options = null)
		{
			// A null argument falls back to defaults: a per-app folder under LocalAppData and no
			// cache purge.
			options ??= new WebView2HostingOptions();

			// Never let Chromium paint a pale WebView window before the HTML body.
			Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "0");
			// Without hardware acceleration the GPU process cannot work, so disable it.
			if (!GpuCapability.IsHardwareAccelerated)
			{
				// Append instead of overwriting: consumers may carry their own browser flags.
				var additionalArguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
				// The ordinal substring check stops a second "--disable-gpu" from being appended
				// when the service is constructed again or the flag is already set.
				if (additionalArguments?.Contains("--disable-gpu", StringComparison.Ordinal) != true)
				{
					Environment.SetEnvironmentVariable(
						"WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
						string.IsNullOrWhiteSpace(additionalArguments)
							? "--disable-gpu"
							: additionalArguments + " --disable-gpu");
				}
			}

			// The folder must be resolved and purged before any environment is created, because
			// Chromium holds its cache files once it runs.
			UserDataFolder = ResolveUserDataFolder(options.UserDataRoot);
			PurgeHttpCacheOnVersionChange(UserDataFolder, options.AppVersion);

			EnvironmentOptions = new CoreWebView2EnvironmentOptions(
				null, null, null, false) {
					// Blazor signs users in through its own flows; WebView accounts must not
					// inherit Windows Integrated Authentication.
					AllowSingleSignOnUsingOSPrimaryAccount = false,
				};

			// Creation is deferred, so the environment variables above are already set when
			// WebView2 starts.
			_environment = new Lazy<Task<CoreWebView2Environment>>(CreateEnvironmentAsync);
		}

		public string UserDataFolder { get; }

		public CoreWebView2EnvironmentOptions EnvironmentOptions { get; }

		public Task EnsureWarmedUpAsync() => _environment.Value;

		public Task<CoreWebView2Environment> GetEnvironmentAsync() => _environment.Value;

		private Task<CoreWebView2Environment> CreateEnvironmentAsync()
		{
			var dispatcher = Application.Current?.Dispatcher;
			// The environment is created on the WPF UI thread when one exists. With no
			// application, or when already on that thread, it is created directly.
			if (dispatcher == null || dispatcher.CheckAccess())
				return CoreWebView2Environment.CreateAsync(null, UserDataFolder, EnvironmentOptions);

			return dispatcher.InvokeAsync(
				() => CoreWebView2Environment.CreateAsync(null, UserDataFolder, EnvironmentOptions)
			).Task.Unwrap();
		}

		private static string ResolveUserDataFolder(string userDataRoot)
		{
			// The default root combines LocalAppData with the entry assembly name, falling back to
			// "CorUIApp". The result then gets a "WebView2" subfolder.
			var root = string.IsNullOrWhiteSpace(userDataRoot)
				? Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					Assembly.GetEntryAssembly()?.GetName().Name ?? "CorUIApp")
				: userDataRoot;

			return Path.Combine(root, "WebView2");
		}

		private static void PurgeHttpCacheOnVersionChange(string userDataFolder, string appVersion)
		{
			// With no version given, nothing is purged and no marker is written.
			if (string.IsNullOrWhiteSpace(appVersion))
				return;

			try
			{
				var marker = Path.Combine(userDataFolder, ".app-version");
				if (File.Exists(marker)
					&& string.Equals(File.ReadAllText(marker).Trim(), appVersion, StringComparison.Ordinal))
				{
					return;
				}

				var environmentData = Path.Combine(userDataFolder, "EBWebView");
				if (Directory.Exists(environmentData))
				{
					foreach (var cache in new[] {
						Path.Combine(environmentData, "Default", "Cache"),
						Path.Combine(environmentData, "Default", "Code Cache"),
						Path.Combine(environmentData, "Default", "GPUCache"),
					})
					{
						TryDeleteDirectory(cache);
					}
				}

				// The marker is written even when no cache existed, so the first run with a
				// version records it without deleting anything.
				Directory.CreateDirectory(userDataFolder);
				File.WriteAllText(marker, appVersion);
			}
			catch
			{
				// A locked or missing WebView folder must not prevent app startup.
			}
		}

		private static void TryDeleteDirectory(string path)
		{
			try
			{
				if (Directory.Exists(path))
					Directory.Delete(path, recursive: true);
			}
			catch
			{
				// Cache is retained until the next successful removal.
			}
		}
	}
}
