namespace CorUI.Services.Alert;

/// <summary>
/// Options for <see cref="IAlertService.ShowInput"/>: button labels, an optional default value,
/// the input's placeholder hint, and scene icon style. The secure-entry flag is
/// <see cref="IsSecure"/> (hidden input, e.g. for passwords).
/// </summary>
public sealed record AlertInputOptions {
    /// <summary>Label of the affirmative button (the one that returns the entered value). Defaults to "OK".</summary>
    public string ConfirmButton { get; init; } = "OK";

    /// <summary>Label of the dismissive button (returns <c>null</c>). Defaults to "Cancel".</summary>
    public string CancelButton { get; init; } = "Cancel";

    /// <summary>Initial value in the input field. Defaults to empty.</summary>
    public string? DefaultValue { get; init; }

    /// <summary>Placeholder hint shown when the input is empty.</summary>
    public string? Placeholder { get; init; }

    /// <summary>When <c>true</c>, the input is secure (hidden) — e.g. for passwords.</summary>
    public bool IsSecure { get; init; }

    /// <summary>Scene icon style (color); the icon is fixed per style — see <see cref="AlertStyle"/>.</summary>
    public AlertStyle Style { get; init; } = AlertStyle.Informational;
}
