/*
 * Names the four kinds of AI provider; OpenAi is the zero default.
 */
namespace Zalralix.Services.Ai;

public enum AiProvider
{
    OpenAi,
    Anthropic,
    Ollama,
    Custom
}
