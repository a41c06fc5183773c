/*
 * Sets up the hub's host process. Launch fixes the culture to en-US, may switch console output to
 * UTF-8, and starts console and file logging. ConfigureKestrel chooses the listening URL and
 * registers services, controllers, JSON converters, API versioning and Swagger generation.
 * UseSwagger then adds the Swagger document and UI, and redirects the site root to the UI.
 * Initialize must run before UseSwagger, because the UI titles read the stored app service. Port
 * selection writes to the logger that Launch starts.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.ElementsHub.Business.OutputFormatters;
using Jalsavo.ElementsHub.Host;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Logger = Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.Business.Core
{
	public static class AppLauncher
	{
		/// <summary>
		/// Port tried first when no "urls" setting is given; the hint logged after selection also
		/// quotes it.
		/// </summary>
		private const Int32 _defaultPortNumber = 42042;

		/// <summary>
		/// Holds null until Initialize is called; UseSwagger reads it when it configures the UI
		/// endpoints.
		/// </summary>
		private static IAppService _appService = default!;

		public static void Initialize(IAppService appService)
		{
			_appService = appService;
		}

		[Log]
		public static void Launch(String[] c, ConfigurationManager configuration)
		{
			// Sets both the default culture and the current thread's culture to en-US, so number
			// and date formatting do not depend on the machine's locale.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
			System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;

			// Output becomes UTF-8 only when "started-by" is "control-panel" and stdout is
			// redirected; a directly attached console keeps its encoding.
			if (configuration["started-by"] == "control-panel")
				if (Console.IsOutputRedirected)
					Console.OutputEncoding = Encoding.UTF8;

			InitializeLogging(configuration);
		}


		[Log]
		private static void InitializeLogging(ConfigurationManager configuration)
		{
			// Logs go to a folder for each version under LocalAppData\Logs. The version comes from
			// the entry assembly, or from this assembly when there is no entry assembly.
			var logPath = Path.Combine(AppService.LocalAppData, "Logs", AppHelpers.GetCurrentVersion(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())!);

			var configurationMinimumLevel = configuration["Logging:LogLevel:Default"]?.ToLowerInvariant();
			// Matching is case-insensitive because of the lowercasing; a missing or unknown value
			// falls back to Information.
			var minimumLevel = configurationMinimumLevel switch
			{
				"verbose" => Logger.MinimumLevel.Verbose,
				"debug" => Logger.MinimumLevel.Debug,
				"information" => Logger.MinimumLevel.Information,
				"warning" => Logger.MinimumLevel.Warning,
				"error" => Logger.MinimumLevel.Error,
				"fatal" => Logger.MinimumLevel.Fatal,
				_ => Logger.MinimumLevel.Information
			};

			// Raises lower levels to Information: a "debug" setting ends up as Information, while
			// "warning" stays as it is.
			if (minimumLevel < Logger.MinimumLevel.Information)
				minimumLevel = Logger.MinimumLevel.Information;

			// The file name carries the UTC start time, so each launch writes a new log file.
			var options = new Logger.RLogOptions
			{
				UseConsole = true,
				UseFile = true,
				MinimumLevel = minimumLevel,
				LogPath = logPath,
				LogFilename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-elementshub.log"
			};

			Logger.RLog.Initialize(options);
		}


		/// <summary>
		/// Binds the server (the default port, a free one, or the given "urls") and registers the
		/// hub's services, the controllers with their JSON and image formatters, API versioning and
		/// Swagger.
		/// </summary>
		[Log]
		public static void ConfigureKestrel(WebApplicationBuilder webApplicationBuilder)
		{
			// Runs first so the chosen URL is set on the web host before the rest of the
			// registration.
			TrySelectFreePortIfDefaultInUse(webApplicationBuilder);

			var services = webApplicationBuilder.Services;
			ServiceRegistration.RegisterServices(services, webApplicationBuilder.Configuration);

			// The image formatter comes first, so byte[] results are written as they are instead of
			// as a base64 JSON string.
			services
				.AddControllers(options => options.OutputFormatters.Insert(0, new ImageOutputFormatter()))
				.AddJsonOptions(options =>
				{
					// Adds enum and DateTimeOffset converters to the JSON serializer used by the
					// controllers.
					options.JsonSerializerOptions.Converters.Add(new JsonLowerCamelCaseStringEnumConverter());
					options.JsonSerializerOptions.Converters.Add(new UtcDateTimeOffsetConverter());
					options.JsonSerializerOptions.Converters.Add(new UtcNullableDateTimeOffsetConverter());
				});

			services
				.AddApiVersioning(options =>
				{
					options.DefaultApiVersion = new ApiVersion(1, 0);
					// Requests that name no version are handled as version 1.0.
					options.AssumeDefaultVersionWhenUnspecified = true;
					options.ReportApiVersions = true;
				})
				.AddMvc()
				.AddApiExplorer(options =>
				{
					// Groups are named "v1", "v2", ... and the version is put into the route
					// template, so documents show /v1/... instead of /v{version}/....
					options.GroupNameFormat = "'v'VVV";
					options.SubstituteApiVersionInUrl = true;
				});

			services.AddTransient<IConfigureOptions<SwaggerGenOptions>, ConfigureSwaggerOptions>();
			services.AddSwaggerGen(options => options.OperationFilter<SwaggerDefaultValues>());
		}


		private static void TrySelectFreePortIfDefaultInUse(WebApplicationBuilder webApplicationBuilder)
		{
			// The port counts as free only if a listener can start on every loopback and wildcard
			// address the OS supports; the first SocketException marks it as in use.
			static Boolean isPortInUse(Int32 port)
			{
				var bindingAddresses = new List<IPAddress>();

				if (Socket.OSSupportsIPv4)
				{
					bindingAddresses.Add(IPAddress.Loopback);
					bindingAddresses.Add(IPAddress.Any);
				}

				if (Socket.OSSupportsIPv6)
				{
					bindingAddresses.Add(IPAddress.IPv6Loopback);
					bindingAddresses.Add(IPAddress.IPv6Any);
				}

				try
				{
					foreach (var address in bindingAddresses)
					{
						var socket = new TcpListener(address, port);
						socket.Start();
						socket.Stop();
					}
					return false;
				}
				catch (SocketException)
				{
					return true;
				}
			}

			var configuredUrls = webApplicationBuilder.Configuration["urls"];
			// An explicit "urls" setting skips selection entirely. The return comes before the
			// try, so the binding hints are not logged in that case.
			if (!String.IsNullOrWhiteSpace(configuredUrls))
			{
				Logger.RLog.Info("Using provided URLs {configuredUrls}.", configuredUrls);
				return;
			}

			try
			{
				if (!isPortInUse(_defaultPortNumber))
				{
					Logger.RLog.Info("Default port {defaultPortNumber} is not in use and no explicit port was provided. Selecting default port {freePort}.", _defaultPortNumber, _defaultPortNumber);
					webApplicationBuilder.WebHost.UseUrls($"http://localhost:{_defaultPortNumber}");
				}
				else
				{
					// Binding loopback to port 0 lets the OS assign a free port, which is read
					// back and then released for Kestrel.
					var socket = new TcpListener(IPAddress.Loopback, 0);
					socket.Start();
					var freePort = ((IPEndPoint)socket.LocalEndpoint).Port;
					socket.Stop();

					Logger.RLog.Warning("Default port {defaultPortNumber} is in use and no explicit port was provided. Selecting free port {freePort}.", _defaultPortNumber, freePort);
					webApplicationBuilder.WebHost.UseUrls($"http://localhost:{freePort}");
				}
			}
			finally
			{
				// Inside finally, so the hints are logged after either branch and also when
				// selection throws.
				Logger.RLog.Info("You can change the binding URL by specifying the command-line parameter \"--urls http://localhost:42042\".");
				Logger.RLog.Info("Use \"localhost\" to allow access from the local machine only.");
				Logger.RLog.Info("Use \"0.0.0.0\" to allow access from all network interfaces.");
				Logger.RLog.Info("Use a specific IP address to restrict access to a single network interface.");
			}
		}


		[Log]
		public static void UseSwagger(WebApplication webApplication)
		{
			var app = webApplication;
			app.UseSwagger(c =>
			{
				c.PreSerializeFilters.Add((apiDocument, _) =>
				{
					// Tags get ranks 1 to 12 in the order listed; a path whose first tag is
					// missing or unlisted gets 999 and sorts last.
					var order = 1;
					var tagOrder = new Dictionary<String, Int32>
					{
						{ "Lifecycle", order++},
						{ "Scans", order++},
						{ "AvailableDevices", order++},
						{ "ConnectedDevices", order++},
						{ "Calibrations", order++},
						{ "Measurements", order++},
						{ "Commands", order++},
						{ "Images", order++},
						{ "ImageStreams", order++},
						{ "System", order++},
						{ "SystemCheck", order++},
						{ "AppUpdates", order},
					};

					if (apiDocument.Paths is not null)
					{
						var orderedPaths = apiDocument.Paths
							.OrderBy(path =>
							{
								var tag = path.Value.Operations
									.SelectMany(op => op.Value.Tags ?? new List<OpenApiTag>())
									.Select(tag => tag.Name)
									.FirstOrDefault();

								// Example: a path tagged "Images" gets rank 8 and sorts before one
								// tagged "System" (rank 10); paths with equal rank are ordered by
								// their path string.
								return tagOrder.GetValueOrDefault(tag ?? "", 999);
							})
							.ThenBy(path => path.Key)
							.ToList();

						// Replaces the paths with a new collection filled in the sorted order.
						apiDocument.Paths = new OpenApiPaths();
						foreach (var path in orderedPaths)
							apiDocument.Paths.Add(path.Key, path.Value);
					}
				});
			});
			app.UseSwaggerUI(options =>
			{
				// Adds one UI entry per API version group, pointing at the document generated for
				// that group name, e.g. /swagger/v1/swagger.json.
				var apiVersionDescriptionProvider = app.Services.GetRequiredService<IApiVersionDescriptionProvider>();

				foreach(var description in apiVersionDescriptionProvider.ApiVersionDescriptions)
					options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", $"{_appService.AppProductName} {description.GroupName}");
			});
			// A request for the root path is redirected to the Swagger UI and never reaches later
			// middleware; any other path continues down the pipeline.
			app.Use(async (context, next) =>
				{
					if (context.Request.Path == "/")
					{
						context.Response.Redirect("/swagger/");
						return;
					}
					await next();
				});
		}
	}
}
