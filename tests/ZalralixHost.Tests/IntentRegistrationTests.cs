/*
 * Checks that every concrete intent handler in the handlers' assembly resolves from a host built
 * as the program builds it, and that each handler's intent can be found in the catalog.
 */
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalralix.Services.Intents;
using Zalralix.TestDoubles;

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
        // Any concrete handler type that is not registered is listed by name in the failure.
        Assert.Empty(built.Except(handlers.Select(handler => handler.GetType())).Select(type => type.Name));
        Assert.All(handlers, handler => Assert.NotNull(catalog.Find(IntentDescriptor.Of(handler.IntentType).Name)));
    }
}
