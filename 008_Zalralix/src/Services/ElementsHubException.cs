using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Zalralix.Services;

/// <summary>
/// A failure talking to the hub, carrying how the site should say it. <see cref="Code"/> is the
/// resource key of the message the user is shown, and <see cref="Details"/> the values that fill
/// its holes — the same pair the site's own service failures travel as.
/// </summary>
public sealed class ElementsHubException : HttpRequestException
{
    /// <summary>
    /// These codes are resource keys for the shown message, so renaming one breaks the lookup of
    /// its text.
    /// </summary>
    public const string Unreachable = "unreachable";
    public const string TimedOut = "timeout";
    public const string CalibrationFailed = "calibrationFailed";

    public ElementsHubException(
        string code,
        string message,
        string? hubMessage = null,
        Exception? inner = null,
        HttpStatusCode? statusCode = null,
        IReadOnlyDictionary<string, string>? details = null)
        : base(message, inner, statusCode)
    {
        Code = code;
        HubMessage = hubMessage;
        // Details is never null, so callers can read it without a null check.
        Details = details ?? new Dictionary<string, string>();
    }

    public string Code { get; }

    /// <summary>What the hub said, when the device answered.</summary>
    public string? HubMessage { get; }

    /// <summary>The values that fill the holes of the message <see cref="Code"/> names.</summary>
    public IReadOnlyDictionary<string, string> Details { get; }
}
