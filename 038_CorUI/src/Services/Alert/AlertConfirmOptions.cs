namespace CorUI.Services.Alert;

/// <summary>
/// Options for <see cref="IAlertService.ShowConfirm"/>: button labels and scene icon style.
/// The gesture returns <c>true</c> or <c>false</c> — there is no third (*cancelled*) outcome.
/// </summary>
public sealed record AlertConfirmOptions {
    /// <summary>Label of the affirmative button. Defaults to "OK".</summary>
    public string ConfirmButton { get; init; } = "OK";

    /// <summary>Label of the dismissive button. Defaults to "Cancel".</summary>
    public string CancelButton { get; init; } = "Cancel";

    /// <summary>Scene icon style (color); the icon is fixed per style — see <see cref="AlertStyle"/>.</summary>
    public AlertStyle Style { get; init; } = AlertStyle.Informational;
}
