namespace Jalsavo.ElementsHub.Host;

/// <summary>
/// Marks a controller method as returning a binary response.
/// </summary>
/// <param name="statusCode">The status code to be returned by the controller action.</param>
/// <param name="contentTypes">The content types accepted by the returned stream. Defaults to application/octet-stream.</param>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ProducesBinaryResponseTypeAttribute(int statusCode, params string[] contentTypes) : Attribute
{
    public int StatusCode { get; } = statusCode;
    /// <summary>
    /// If no content types are given, or the array is empty, the response uses
    /// application/octet-stream.
    /// </summary>
    public string[] ContentTypes { get; } = contentTypes is { Length: > 0 } ? contentTypes : ["application/octet-stream"];
}
