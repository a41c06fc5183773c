/*
 * Turns a failed Elements Hub call into what the user sees. Describe sorts the exception into a
 * code and a raw message, and Text turns that pair into one line. For a known code, Text looks up
 * a localized sentence and may add the detail in parentheses. An unknown code falls back to the
 * raw message with the code appended. A null code gives the raw message alone. Exceptions that are
 * neither a hub exception nor a timeout pass through with no code and without localization.
 */
using Microsoft.Extensions.Localization;

namespace Zalralix.Services;

/// <summary>
/// What to put in front of the person running the harvest when the Elements Hub cannot carry on:
/// the error code, where there is one, and the localized text.
/// </summary>
public sealed record ElementsHubError(string? Code, string Text);

/// <summary>
/// Turns an exception from a harvest or a calibration into the line the person running it should see.
/// </summary>
public static class ElementsHubErrors
{
    public static ElementsHubError Describe(this Exception exception, IStringLocalizer localizer)
    {
        // The Hub's own message is used when present; otherwise the exception's message is used.
        if (exception is ElementsHubException harvest)
            return new(harvest.Code, Text(harvest.Code, harvest.HubMessage ?? harvest.Message, localizer));
        // A client-side timeout is given the same code the Hub would use, so it gets the same
        // advice sentence.
        if (exception is TimeoutException timeout)
            return new("timeout", Text("timeout", timeout.Message, localizer));
        return new(null, exception.Message);
    }

    /// <summary>
    /// The hubMessage parameter is not nullable, but the next line still turns null into "", so the
    /// text it builds never contains "null".
    /// </summary>
    public static string Text(string? code, string hubMessage, IStringLocalizer localizer)
    {
        var own = hubMessage ?? "";
        var sentence = code switch
        {
            "unreachable" => localizer["Elements Hub is not reachable. Check that it is running and that the address in the settings is right."].Value,
            "timeout" => localizer["Elements Hub did not answer in time. Try again; if it keeps happening, restart Elements Hub."].Value,
            "calibrationFailed" => localizer["The instrument reports the calibration as failed. Check that the standard is clean and sits correctly on the instrument and repeat."].Value,
            "E5" => localizer["The instrument is no longer connected. Connect it again and repeat."].Value,
            "E28" => localizer["The instrument does not offer this calibration."].Value,
            "E29" => localizer["The calibration took too long. Check that the standard sits correctly on the instrument and repeat."].Value,
            "E32" => localizer["The instrument software did not start. Disconnect the instrument, connect it again and repeat."].Value,
            "E38" => localizer["The instrument does not respond. Check the cable and the power supply, connect it again and repeat."].Value,
            "E39" => localizer["The measurement took too long; the instrument may have been disconnected. Connect it again and repeat."].Value,
            "E40" => localizer["The instrument returned no result. Check the cables and repeat."].Value,
            "E60" => localizer["The measurement profile is not licensed for this instrument. Install the licence or choose another profile."].Value,
            "E84" => localizer["A harvest of this instrument is already running. Wait until it has finished."].Value,
            "E85" => localizer["This harvest is no longer known to Elements Hub. Start the harvest again."].Value,
            "E86" => localizer["The instrument cannot be reached over the network. Check that it is switched on and in the same network, then try again."].Value,
            "E87" => localizer["Another instrument answered at this address. Check the instrument's address."].Value,
            "E88" => localizer["The instrument reported an error. If it is measuring, wait until it has finished and try again."].Value,
            "E91" => localizer["This instrument is only found by its serial number. Enter it and search again."].Value,
            "E93" => localizer["The instrument answers, but its firmware offers no harvest. Update the instrument firmware, or wait a minute if it has just been switched on, then try again."].Value,
            _ => null
        };
        // For an unknown code with a message, the result is "Port busy (E99)". For a null or empty
        // code, only the message is returned.
        if (sentence is null)
            return string.IsNullOrEmpty(code) ? own : $"{own} ({code})";

        var overwrite = code is "unreachable" or "timeout";
        // Example with code "E5" and message "closed": "The instrument is no longer connected.
        // Connect it again and repeat. (E5: closed)". With "unreachable" or "timeout", only the
        // message is appended. With "calibrationFailed", the Hub's message is dropped.
        var detail = overwrite ? own : code == "calibrationFailed" ? null : string.IsNullOrWhiteSpace(own) ? code : $"{code}: {own}";
        // When the detail is blank, for example "unreachable" with an empty message, the sentence
        // stands alone with no empty parentheses.
        return string.IsNullOrWhiteSpace(detail) ? sentence : $"{sentence} ({detail})";
    }
}
