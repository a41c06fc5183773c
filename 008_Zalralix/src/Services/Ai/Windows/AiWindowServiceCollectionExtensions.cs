using Microsoft.Extensions.DependencyInjection;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Windows;

/// <summary>
/// Each call adds another IAiToolset registration, so calling it twice for one window type lists
/// its tools twice.
/// </summary>
public static class AiWindowServiceCollectionExtensions
{
    /// <summary>
    /// Makes <typeparamref name="TWindow"/>'s <c>[AiTool]</c> methods available to the chats on
    /// this host.
    /// </summary>
    public static IServiceCollection AddAiWindow<TWindow>(this IServiceCollection services)
        where TWindow : AiWindow =>
        services.AddSingleton<IAiToolset, AiWindowToolset<TWindow>>();
}
