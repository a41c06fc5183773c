using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Zalralix;
using Zalralix.Services;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Tests;

/// <summary>
/// The services as <see cref="ZalralixServiceBuilder"/> registers them, in a temporary configuration folder. What the
/// desktop host adds on top (the measurement store, the window targets) stands in as <see cref="Stand{T}"/>.
/// </summary>
internal sealed class Host : IDisposable
{
    public Host(Action<Stand<IMeasurementService>>? measurements = null)
    {
        Folder = Directory.CreateTempSubdirectory("zalralix-tests-").FullName;
        var store = Stand<IMeasurementService>.Create(measurements);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddZalralix(Folder);
        services.AddSingleton(store);
        services.AddSingleton(Stand<IGlobalNavigationTargets>.Create());
        Services = services.BuildServiceProvider();
    }

    public string Folder { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>An interface whose members answer with empty results, unless a test says what a member returns.</summary>
public class Stand<T> : DispatchProxy where T : class
{
    private readonly Dictionary<string, Func<object?[], object?>> _answers = new(StringComparer.Ordinal);

    public static T Create(Action<Stand<T>>? configure = null)
    {
        var proxy = DispatchProxy.Create<T, Stand<T>>();
        configure?.Invoke((Stand<T>)(object)proxy);
        return proxy;
    }

    public Stand<T> On(string member, Func<object?[], object?> answer)
    {
        _answers[member] = answer;
        return this;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var type = method!.ReturnType;
        var answer = _answers.TryGetValue(method.Name, out var given) ? given(args ?? []) : null;
        if (type == typeof(void)) return null;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [answer ?? (result.IsValueType ? Activator.CreateInstance(result) : null)]);
        }
        return answer ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
    }
}
