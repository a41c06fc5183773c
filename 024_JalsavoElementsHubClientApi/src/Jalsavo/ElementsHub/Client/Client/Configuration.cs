using System;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Client.Client;

/// <summary>
/// Turns a response into the exception an API call throws, or null when it succeeded.
/// </summary>
public delegate Exception ExceptionFactory(string methodName, IApiResponse response);

/// <summary>Settings the API classes read.</summary>
public interface IReadableConfiguration
{
    string BasePath { get; }
    IDictionary<string, string> DefaultHeaders { get; }
    TimeSpan Timeout { get; }
}

/// <summary>Gives access to an API class's configuration.</summary>
public interface IApiAccessor
{
    IReadableConfiguration Configuration { get; set; }
    string GetBasePath();
    ExceptionFactory ExceptionFactory { get; set; }
}

/// <summary>
/// Settings for the client: the hub's base address (by default the hub's own default port),
/// headers sent with every request, and the request timeout.
/// </summary>
public class Configuration : IReadableConfiguration
{
    public const string DefaultBasePath = "http://localhost:42042";

    /// <summary>
    /// A status of 400 or more, or no response at all (status 0), becomes an <see cref="ApiException"/>.
    /// </summary>
    public static readonly ExceptionFactory DefaultExceptionFactory = (methodName, response) =>
    {
        int status = (int)response.StatusCode;
        if (status >= 400)
            return new ApiException(status, $"Error calling {methodName}: {response.RawContent}", response.RawContent, response.Headers);
        if (status == 0)
            return new ApiException(status, $"Error calling {methodName}: {response.ErrorText}", response.ErrorText);
        return null;
    };

    public static Configuration Default => GlobalConfiguration.Instance as Configuration ?? new Configuration();

    public virtual string BasePath { get; set; } = DefaultBasePath;

    public virtual IDictionary<string, string> DefaultHeaders { get; set; } = new Dictionary<string, string>();

    public virtual TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

    /// <summary>
    /// The second configuration's values win where it sets them; headers of both are kept.
    /// </summary>
    public static IReadableConfiguration MergeConfigurations(IReadableConfiguration first, IReadableConfiguration second)
    {
        if (second == null) return first ?? GlobalConfiguration.Instance;

        Dictionary<string, string> headers = new(first.DefaultHeaders);
        foreach (var header in second.DefaultHeaders)
            headers[header.Key] = header.Value;

        return new Configuration
        {
            BasePath = second.BasePath ?? first.BasePath,
            DefaultHeaders = headers,
            Timeout = second.Timeout,
        };
    }
}

/// <summary>The configuration API classes start from.</summary>
public class GlobalConfiguration : Configuration
{
    private static readonly object _lock = new();
    private static IReadableConfiguration _instance = new GlobalConfiguration();

    public static IReadableConfiguration Instance
    {
        get => _instance;
        set
        {
            lock (_lock)
                _instance = value;
        }
    }
}
