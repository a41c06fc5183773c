/*
 * Entry point of the server. Velopack handles its startup hooks first, then the web host is built.
 * Next the IoC container and app services are initialised and the middleware and routes are set
 * up. When the server stops, the app service is shut down and the log is closed.
 */
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Json;
using Jalsavo.ElementsHub.Endpoints.System;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.SystemCheck;
using Velopack;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Host;
using Jalsavo.SeltaVex.Logger.Extensions;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.ElementsHub.Base.Aspects;

namespace Jalsavo.ElementsHub.Host;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Velopack runs before configuration and logging so its install and update hooks take
        // effect before the host is built.
        VelopackApp.Build().Run();
        WebApplicationBuilder webApplicationBuilder = WebApplication.CreateBuilder(args);
        AppLauncher.Launch(args, webApplicationBuilder.Configuration);
        RLog.Info($"Initializing {AppService.ProductName}...");
        webApplicationBuilder.Host.UseRLog();
        AppLauncher.ConfigureKestrel(webApplicationBuilder);

        WebApplication app = webApplicationBuilder.Build();
        // The container is handed to Ioc right after Build, before any app service is resolved and
        // initialised.
        Ioc.Initialize(app.Services);
        IAppService appService = app.Services.GetRequiredService<IAppService>();
        appService.Initialize();
        AppLauncher.Initialize(appService);
        app.UseGlobalExceptionHandler();
        app.UseQuietLocalClientRequests();
        DefaultFilesOptions defaultFilesOptions = new();
        // The built-in default file names are cleared, so only index.html is served for a
        // directory request.
        defaultFilesOptions.DefaultFileNames.Clear();
        defaultFilesOptions.DefaultFileNames.Add("index.html");
        app.UseDefaultFiles(defaultFilesOptions);
        // Default files only rewrite the path, so they must run before the static files that serve
        // it.
        app.UseStaticFiles();
        // Requests to /app are redirected to /app/index.html.
        app.MapGet("/app", context =>
        {
            context.Response.Redirect("/app/index.html");
            return Task.CompletedTask;
        });
        app.MapControllers();
        AppLauncher.UseSwagger(app);
        RLog.Info("Initialization completed, starting server...");
        // Run blocks until the host stops, so the shutdown steps below execute only after that.
        app.Run();

        await appService.Shutdown();
        RLog.Info($"{AppService.ProductName} stopped.");
        RLog.Close();
    }
}
