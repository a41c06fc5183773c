using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalralix.Services.Intents;

namespace ZalralixHost.Tests;

public class IntentRegistrationTests
{
    [Fact]
    public void EveryIntentHandlerResolvesAndItsIntentIsInTheCatalog()
    {
        using var host = TestData.BuildHost();
        var handlers = host.Services.GetServices<IIntentHandler>().ToList();
        var catalog = host.Services.GetRequiredService<IntentCatalog>();

        var built = typeof(IIntentHandler).Assembly.GetTypes()
            .Where(type => type is { IsClass: true, IsAbstract: false } && typeof(IIntentHandler).IsAssignableFrom(type));
        Assert.Empty(built.Except(handlers.Select(handler => handler.GetType())).Select(type => type.Name));
        Assert.All(handlers, handler => Assert.NotNull(catalog.Find(IntentDescriptor.Of(handler.IntentType).Name)));
    }
}

/// <summary>Stands for the WPF window service (AddWpf) in TestData.BuildHost; the browser one needs a renderer's JS runtime.</summary>
internal sealed class NoWindows : CorUI.Services.Window.IWindowService
{
    public Task OpenWindow(CorUI.WindowConfiguration config, bool asMainWindow = false) => Task.CompletedTask;
    public Task CloseWindow(string windowId) => Task.CompletedTask;
}
