/*
 * Collects an API key for the AI provider read from the settings store when the dialog
 * initializes, validates it, and writes it to that provider's keychain slot. After writing, it
 * reads the key back and closes only if the read-back value is non-blank. Failures never
 * propagate; they surface as ValidationError text and leave the dialog open.
 */
using CorUI;
using CorUI.Services.Keychain;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Ai;

namespace Zalralix.Components;

using Microsoft.AspNetCore.Components;

public partial class ApiKeyDialog : CorDialog
{
    [Inject]
    private IKeychainService? KeychainService { get; set; }

    [Inject]
    private AiSettingsStore? SettingsStore { get; set; }

    [Parameter]
    public string? InitialKey { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    private string ApiKey { get; set; } = string.Empty;
    private AiProvider Provider { get; set; }
    private string? ValidationError { get; set; }
    private bool IsSaving { get; set; }

    private string ProviderName => AiProviderDefaults.DisplayName(Provider);
    private string KeyPlaceholder => AiProviderDefaults.ApiKeyHint(Provider) ?? "…";

    /// <summary>
    /// Opens the dialog so it saves for the configured <see cref="AiSettingsStore"/>
    /// provider. The provider is resolved when the dialog initializes, so a later
    /// switch to a different backend asks for that backend's key rather than this one.
    /// </summary>
    public static Task<DialogHandle> Open(string? initialKey = null) =>
        Open<ApiKeyDialog>(d => d.InitialKey = initialKey);

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Fixed dialog size of 550x500
        this.Width = 550;
        this.Height = 500;

        // With no injected settings store, Provider falls back to the enum's default value.
        Provider = SettingsStore?.Load().Provider ?? default;

        // An empty or null InitialKey leaves ApiKey as the empty string, so Save then reports the
        // empty-key error.
        if (!string.IsNullOrEmpty(InitialKey))
        {
            ApiKey = InitialKey;
        }
    }

    private async Task OnSave()
    {
        ValidationError = null;

        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            ValidationError = L["API key cannot be empty."];
            return;
        }

        // The "sk-" prefix is enforced only for providers that require a key. For example,
        // "abc123" for such a provider fails here before the length check runs.
        if (AiProviderDefaults.RequiresApiKey(Provider) && !ApiKey.StartsWith("sk-"))
        {
            ValidationError = L["Invalid API key format. Keys for this provider typically start with 'sk-'."];
            return;
        }

        // For example, "sk-12" has five characters, so it passes the prefix check but fails here.
        if (ApiKey.Length < 8)
        {
            ValidationError = L["API key seems too short. Please check and try again."];
            return;
        }

        if (KeychainService == null)
        {
            ValidationError = L["Keychain service is not available."];
            return;
        }

        try
        {
            IsSaving = true;
            var slot = AiProviderDefaults.KeychainSlot(Provider);
            await KeychainService.Store(slot, ApiKey);

            // Reading the key back confirms the write. A blank result keeps the dialog open with
            // an error.
            var savedKey = await KeychainService.Retrieve(slot);
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                ValidationError = L["Failed to save API key. Please try again."];
                // Returning inside the try still runs the finally block, so IsSaving is cleared.
                return;
            }

            ValidationError = null;
            await Close();
        }
        catch (Exception ex)
        {
            // The exception message is appended in parentheses after the localized failure text.
            ValidationError = $"{L["Failed to save API key. Please try again."]} ({ex.Message})";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task OnCancel()
    {
        await Close();
    }
}
