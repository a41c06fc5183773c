using System;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// A call to the instrument failed. Callers can switch on <see cref="Kind"/>
/// without parsing messages.
/// </summary>
public sealed class TamsInstrumentException(
    TamsErrorKind kind,
    string message,
    int? statusCode = null,
    string responseBody = null,
    Exception cause = null) : Exception(message, cause)
{
    /// <summary>Class of the failure.</summary>
    public TamsErrorKind Kind { get; } = kind;

    /// <summary>HTTP status when the instrument answered; null otherwise.</summary>
    public int? StatusCode { get; } = statusCode;

    /// <summary>The instrument&#39;s response body, when there was one.</summary>
    public string ResponseBody { get; } = responseBody;
}
