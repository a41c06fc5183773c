using CorUI.Services.Keychain;
using Microsoft.Extensions.DependencyInjection;
using Zalralix.Services.Ai.Analysis;
using Zalralix.Services.Ai.Chat;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Presentation;
using Zalralix.Services.Ai.Providers;
using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Ai.Windows;

namespace Zalralix.Services.Ai;

public static class AiServiceCollectionExtensions
{
    /// <summary>
    /// The AI assistant: settings and saved conversations under the configuration base path, the
    /// provider's chat client, tool permissions kept in the keychain, the window registry and the
    /// toolsets every chat session offers. Windows with tools of their own add them through AddAiWindow.
    /// </summary>
    public static IServiceCollection AddZalralixAi(this IServiceCollection services, string configBasePath)
    {
        services.AddSingleton(new AiSettingsStore(configBasePath));
        services.AddSingleton<IAiConversationStore>(new AiConversationStore(configBasePath));
        // The keychain is optional: without one, no API key is read and no permission is remembered.
        services.AddSingleton<IChatClientFactory>(provider =>
            new ChatClientFactory(provider.GetRequiredService<AiSettingsStore>(), provider.GetService<IKeychainService>()));
        services.AddSingleton<IAiPermissionStore>(provider => new KeychainAiPermissionStore(provider.GetService<IKeychainService>()));
        services.AddSingleton<IAiWindowRegistry, AiWindowRegistry>();
        services.AddSingleton<MeasurementSampler>();

        services.AddSingleton<IAiToolset, MeasurementDatabaseTools>();
        services.AddSingleton<IAiToolset, MeasurementAnalysisTools>();
        services.AddSingleton<IAiToolset, PresentationTools>();
        services.AddSingleton<IAiToolset, NavigationTools>();
        services.AddSingleton<IAiToolset, ApplicationTools>();
        services.AddSingleton<IAiToolset, DeviceAiTools>();
        services.AddSingleton<IAiToolset, IntentAiTools>();
        // The table window's own tools, called on the open window the assistant names.
        services.AddAiWindow<Zalralix.Pages.Measurement.AiWindowTools>();

        services.AddSingleton<IAiChatService, AiChatService>();
        return services;
    }
}
