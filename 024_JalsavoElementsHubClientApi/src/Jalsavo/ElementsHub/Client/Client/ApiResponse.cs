/*
 * Carries the outcome of one call. ApiResponse<T> holds the status, the merged headers, the raw
 * text and the typed Data. IApiResponse exposes the same without T, so an ExceptionFactory can
 * inspect any response, and ApiException is what Configuration.DefaultExceptionFactory builds from
 * a failed one.
 */
using System;
using System.Net;

namespace Jalsavo.ElementsHub.Client.Client;

/// <summary>A response, its type not known at compile time.</summary>
public interface IApiResponse
{
    Type ResponseType { get; }
    object Content { get; }
    HttpStatusCode StatusCode { get; }
    Multimap<string, string> Headers { get; }
    /// <summary>
    /// Settable so that ApiClient can attach a transport, reason-phrase or JSON error after
    /// constructing the response.
    /// </summary>
    string ErrorText { get; set; }
    string RawContent { get; }
}

/// <summary>A response with its body read as <typeparamref name="T"/>.</summary>
public class ApiResponse<T> : IApiResponse
{
    public ApiResponse(HttpStatusCode statusCode, Multimap<string, string> headers, T data, string rawContent)
    {
        StatusCode = statusCode;
        Headers = headers;
        Data = data;
        RawContent = rawContent;
    }

    public T Data { get; }
    public HttpStatusCode StatusCode { get; }
    public Multimap<string, string> Headers { get; }
    public string ErrorText { get; set; }
    public string RawContent { get; }
    public Type ResponseType => typeof(T);
    public object Content => Data;
}

/// <summary>A failed API call.</summary>
public class ApiException : Exception
{
    public ApiException(int errorCode, string message, object errorContent = null, Multimap<string, string> headers = null)
        : base(message)
    {
        ErrorCode = errorCode;
        ErrorContent = errorContent;
        Headers = headers;
    }

    /// <summary>
    /// When built by DefaultExceptionFactory, 0 means no HTTP response arrived; any other value is
    /// the HTTP status.
    /// </summary>
    public int ErrorCode { get; }
    public object ErrorContent { get; }
    public Multimap<string, string> Headers { get; }
}
