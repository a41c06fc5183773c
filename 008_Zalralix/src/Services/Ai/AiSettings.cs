using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalralix.Services.Ai;

/// <summary>How long the assistant thinks before it answers.</summary>
public enum AiEffort
{
    Low,
    Medium,
    High,
    ExtraHigh,
    Max
}

/// <summary>
/// The assistant's provider, model and endpoint. API keys are not kept here but in the Keychain.
/// Empty model and base URL take the provider's defaults.
/// </summary>
public sealed class AiSettings
{
    public AiProvider Provider { get; set; } = AiProvider.OpenAi;
    public string? Model { get; set; }
    public string? BaseUrl { get; set; }
    public AiEffort Effort { get; set; } = AiEffort.Medium;

    [JsonIgnore]
    public string EffectiveModel => string.IsNullOrWhiteSpace(Model) ? AiProviderDefaults.DefaultModel(Provider) : Model;

    [JsonIgnore]
    public string EffectiveBaseUrl => string.IsNullOrWhiteSpace(BaseUrl) || !AiProviderDefaults.SupportsBaseUrl(Provider)
        ? AiProviderDefaults.DefaultBaseUrl(Provider) ?? ""
        : BaseUrl;
}

/// <summary>What each provider is called, where it answers and whether it needs a key.</summary>
public static class AiProviderDefaults
{
    public static IReadOnlyList<AiProvider> All { get; } = Enum.GetValues<AiProvider>();

    public static IReadOnlyList<AiEffort> Efforts { get; } = Enum.GetValues<AiEffort>();

    public static string DisplayName(AiProvider provider) => provider switch
    {
        AiProvider.OpenAi => "OpenAI",
        AiProvider.Anthropic => "Anthropic",
        AiProvider.Ollama => "Ollama (local)",
        _ => "Custom (OpenAI-compatible)"
    };

    public static string DefaultModel(AiProvider provider) => provider switch
    {
        AiProvider.OpenAi => "gpt-4.1",
        AiProvider.Anthropic => "claude-sonnet-4-5",
        AiProvider.Ollama => "llama3.1",
        _ => ""
    };

    /// <summary>Null where the user has to give the URL.</summary>
    public static string? DefaultBaseUrl(AiProvider provider) => provider switch
    {
        AiProvider.OpenAi => "https://api.openai.com/v1",
        AiProvider.Anthropic => "https://api.anthropic.com",
        AiProvider.Ollama => "http://localhost:11434/v1",
        _ => null
    };

    public static bool SupportsBaseUrl(AiProvider provider) => provider != AiProvider.Anthropic;

    public static bool RequiresApiKey(AiProvider provider) => provider is AiProvider.OpenAi or AiProvider.Anthropic;

    public static string? ApiKeyHint(AiProvider provider) => provider switch
    {
        AiProvider.OpenAi => "sk-…",
        AiProvider.Anthropic => "sk-ant-…",
        _ => null
    };

    /// <summary>The Keychain entry of the provider's API key.</summary>
    public static string KeychainSlot(AiProvider provider) => "ai.apikey." + provider.ToString().ToLowerInvariant();
}

/// <summary>Keeps <see cref="AiSettings"/> as <c>ai-settings.json</c> in the configuration folder.</summary>
public sealed class AiSettingsStore(string configBasePath)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private string FilePath => Path.Combine(configBasePath, "ai-settings.json");

    /// <summary>The saved settings, or the defaults when none are saved or the file cannot be read.</summary>
    public AiSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(FilePath), Options) ?? new AiSettings()
                : new AiSettings();
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            RLog.Warning(exception, "AI settings could not be read; the defaults are used");
            return new AiSettings();
        }
    }

    public void Save(AiSettings settings)
    {
        Directory.CreateDirectory(configBasePath);
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
