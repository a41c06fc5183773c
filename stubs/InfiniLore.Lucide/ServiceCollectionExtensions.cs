// Stand-in for InfiniLore.Lucide (not served): the registration call; the icons are embedded, so there is nothing to register.
namespace Microsoft.Extensions.DependencyInjection;

public static class LucideServiceCollectionExtensions
{
    public static IServiceCollection AddLucideIcons(this IServiceCollection services) => services;
}
