using System.Threading.Tasks;
using CorUI;
using CorUI.Services.Localization;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;

namespace Zalralix;

/// <summary>
/// Base window for hosted applications under the redesigned shell.
/// </summary>
/// <remarks>
/// Built on top of CorWindow, adding culture synchronisation and the
/// standard close lifecycle.
/// </remarks>
public abstract class ZalralixWindow : CorWindow
{
    /// <summary>
    /// Gets or sets the composed window title.
    /// </summary>
    /// <remarks>
    /// Defaults to <see cref="DefaultTitle"/>.
    /// </remarks>
    public override string Title { get; set; } = DefaultTitle;

    /// <summary>
    /// Title used by a window before any document has been loaded.
    /// </summary>
    /// <remarks>
    /// Windows compose document titles with <see cref="ComposeWindowTitle"/>,
    /// which uses the <see cref="AppName"/> suffix.
    /// </remarks>
    public static string DefaultTitle { get; set; } = "";

    /// <summary>
    /// Composes a window title from the loaded document's name, using a
    /// " - AppName" suffix. A blank name (no document loaded) falls back to
    /// the default title.
    /// </summary>
    protected static string ComposeWindowTitle(string? documentName)
    {
        // Null, empty or whitespace-only names return DefaultTitle, so an unloaded window never
        // shows a bare " - AppName".
        if (string.IsNullOrWhiteSpace(documentName)) return DefaultTitle;
        // With AppName "Zalralix" and document "Plate A", this yields "Plate A - Zalralix"; a blank
        // AppName returns the document name alone.
        if (!string.IsNullOrWhiteSpace(AppName)) return $"{documentName} - {AppName}";
        return documentName;
    }

    /// <summary>
    /// The currently displayed name of the application.
    /// </summary>
    public static string AppName { get; set; } = "";
    
    /// <summary>
    /// Format for last-accessed timestamps in the documents tables. Uses a
    /// fixed <c>yyyy-MM-dd HH:mm</c> shape regardless of culture.
    /// </summary>
    protected const string LastAccessedFormat = "yyyy-MM-dd HH:mm";

    #region DI / Cascading Parameters

    /// <summary>
    /// Culture switcher used to apply the current culture to the render thread.
    /// </summary>
    /// <remarks>
    /// Applied from <see cref="ShouldRender"/>.
    /// </remarks>
    [Inject]
    private ICultureSwitcher Culture { get; set; } = null!;

    /// <summary>
    /// Service providing the close capability for the containing CorUI window.
    /// </summary>
    [Inject]
    private IWindowContext WindowContext { get; set; } = null!;
    
    /// <summary>
    /// Invoked instead of CloseAsync when the window should close.
    /// </summary>
    [Parameter]
    public EventCallback CloseRequested { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// A bound CloseRequested handler takes over closing completely, so a parent can veto or defer
    /// the close; CloseAsync is only called when no handler is bound.
    /// </summary>
    protected Task CloseWindow() => CloseRequested.HasDelegate ? CloseRequested.InvokeAsync() : WindowContext.CloseAsync();
    
    /// <summary>
    /// Render gate used by CorWindow. Applies the current culture to the
    /// current thread before rendering.
    /// </summary>
    protected override bool ShouldRender()
    {
        // Applied before every render because Blazor may render on different threads, so
        // culture-dependent formatting would otherwise use whatever culture that thread held.
        Culture.ApplyToCurrentThread();
        // Culture is applied even when the base gate then suppresses the render.
        return base.ShouldRender();
    }
    #endregion
}
