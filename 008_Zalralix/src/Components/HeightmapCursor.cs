namespace Zalralix.Components;

/// <summary>
/// Lightweight cursor state passed to <see cref="HeightmapEnlargedDialog"/> so
/// the dialog can restore the user's view (including unsaved Free-lines) when
/// they enlarge and close one of the maps.
/// </summary>
/// <param name="X">Current line X (0..Width-1).</param>
/// <param name="Y">Current line Y (0..Height-1).</param>
/// <param name="Horizontal">Orientation: true = Horizontal, false = Vertical. Ignored when <see cref="Free"/>.</param>
/// <param name="Free">Free-line mode is active.</param>
/// <param name="FreeAx">Free-line start X in pixel coords.</param>
/// <param name="FreeAy">Free-line start Y in pixel coords.</param>
/// <param name="FreeBx">Free-line end X in pixel coords.</param>
/// <param name="FreeBy">Free-line end Y in pixel coords.</param>
public sealed record HeightmapCursor(
    int X,
    int Y,
    bool Horizontal,
    bool Free,
    int FreeAx,
    int FreeAy,
    int FreeBx,
    int FreeBy);
