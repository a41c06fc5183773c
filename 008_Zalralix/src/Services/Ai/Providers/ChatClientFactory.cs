/*
 * Builds chat clients from the saved settings plus a per-provider API key read from the Keychain.
 * GetStatus and Create both reload the settings and the key on every call and share IsConfigured,
 * so the reported status matches whether Create succeeds. Create returns null when that check
 * fails. Otherwise Anthropic gets its own client and every other provider gets an OpenAI client
 * aimed at the effective base URL.
 */
using CorUI.Services.Keychain;
using Microsoft.Extensions.AI;
using OpenAI;
using System.ClientModel;

namespace Zalralix.Services.Ai.Providers;

/// <summary>
/// Creates <see cref="IChatClient"/> instances from the persisted AI settings.
/// API keys live in the Keychain, not in the settings file.
/// Anthropic is served by its native adapter; every other
/// provider speaks OpenAI chat-completions and reuses the OpenAI client.
/// </summary>
public sealed class ChatClientFactory : IChatClientFactory
{
    private readonly AiSettingsStore _settingsStore;
    private readonly IKeychainService? _keychainService;

    public ChatClientFactory(AiSettingsStore settingsStore,
        IKeychainService? keychainService = null)
    {
        _settingsStore = settingsStore;
        _keychainService = keychainService;
    }

    public async Task<AiProviderStatus> GetStatus()
    {
        var settings = _settingsStore.Load();
        var apiKey = await ResolveApiKey(settings.Provider);

        return new AiProviderStatus(
            settings.Provider,
            AiProviderDefaults.DisplayName(settings.Provider),
            settings.EffectiveModel,
            IsConfigured(settings, apiKey));
    }

    public async Task<IChatClient?> Create()
    {
        var settings = _settingsStore.Load();
        var apiKey = await ResolveApiKey(settings.Provider);

        if (!IsConfigured(settings, apiKey))
            return null;

        return settings.Provider == AiProvider.Anthropic
            ? new AnthropicChatClient(apiKey!, settings.EffectiveModel)
            : CreateOpenAiCompatible(settings, apiKey);
    }

    private static IChatClient CreateOpenAiCompatible(AiSettings settings, string? apiKey)
    {
        var options = new OpenAIClientOptions
        {
            Endpoint = new Uri(settings.EffectiveBaseUrl)
        };
        // Keyless providers still get a non-empty placeholder credential, so the OpenAI client can
        // be built without a real key.
        var client = new OpenAIClient(
            new ApiKeyCredential(string.IsNullOrWhiteSpace(apiKey) ? "not-required" : apiKey),
            options);

        // The chat client is bound to the effective model and wrapped as an IChatClient, so
        // callers see the same interface as with the Anthropic client.
        return client.GetChatClient(settings.EffectiveModel).AsIChatClient();
    }

    private static bool IsConfigured(AiSettings settings, string? apiKey)
    {
        if (AiProviderDefaults.RequiresApiKey(settings.Provider) && string.IsNullOrWhiteSpace(apiKey))
            return false;

        // Anthropic needs no base URL. Every other provider needs a non-blank EffectiveBaseUrl,
        // because CreateOpenAiCompatible builds a Uri from it.
        return settings.Provider == AiProvider.Anthropic
            || !string.IsNullOrWhiteSpace(settings.EffectiveBaseUrl);
    }

    private async Task<string?> ResolveApiKey(AiProvider provider)
    {
        // With no Keychain service the key is null, so any provider that requires a key reports as
        // unconfigured and Create returns null.
        if (_keychainService == null)
            return null;

        return await _keychainService.Retrieve(AiProviderDefaults.KeychainSlot(provider));
    }
}
