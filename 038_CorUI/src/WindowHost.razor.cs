using CorUI.Services.Dialog;
using CorUI.Services.Localization;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace CorUI;

/// <summary>
/// Hosts one window's content in a fixed order: the caption buttons (on Windows only), then the
/// root or configured component, then the dialog presenter, then the registered overlays.
/// </summary>
public class WindowHost : ComponentBase, IDisposable
{
    /// <summary>
    /// Used as the key of each dynamic component. When the culture changes, the view is rebuilt
    /// instead of diffed.
    /// </summary>
    private string _cultureKey = "";
    /// <summary>
    /// The language last written to &lt;html lang&gt;. Each render compares against it, so the
    /// interop call is made only when the language changes.
    /// </summary>
    private string _documentLanguage = "";
    [Parameter]
    public Type? RootComponent { get; set; }

    [Parameter]
    public required WindowConfiguration Config { get; set; }

    [Parameter]
    public IDictionary<string, object?>? Parameters { get; set; }

    [Parameter]
    public DialogHandle? DialogHandle { get; set; }

    // Resolved from the window's scoped DI container.
    [Inject] private IWindowContext WindowContext { get; set; } = default!;

    // Supplies the culture used for <html lang> and the culture key below.
    [Inject] private ICultureSwitcher Culture { get; set; } = default!;

    // Drives the document <html lang> attribute.
    [Inject] private IJSRuntime Js { get; set; } = default!;

    // Overlays the application registered; each is rendered last, above the content and dialogs.
    [Inject] private IEnumerable<WindowOverlay> Overlays { get; set; } = default!;

    protected override void OnInitialized()
    {
        _cultureKey = Culture.CurrentCulture.Name;
        // Unsubscribed in Dispose. Without that, the switcher keeps this component alive and keeps
        // re-rendering it.
        Culture.Changed += OnCultureChanged;
    }

    protected override void OnParametersSet()
    {
        // Skip if view already bound the context via Inject
        if (!WindowContext.IsAvailable)
        {
            WindowContext.Bind(Config);
        }
    }

    /// <summary>
    /// Runs after every render. Interop errors from prerendering or a dropped circuit are swallowed
    /// here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var language = Culture.CurrentCulture.Name;
        if (language == _documentLanguage)
        {
            return;
        }
        try
        {
            await Js.InvokeVoidAsync("CorUI.setDocumentLanguage", language);
            // Set only after the call succeeds.
            _documentLanguage = language;
        }
        catch (Exception ex) when (ex is JSException || ex is JSDisconnectedException || ex is InvalidOperationException)
        {
            // Leave _documentLanguage unset so the next render retries.
        }
    }

    private void OnCultureChanged()
    {
        _cultureKey = Culture.CurrentCulture.Name;
        // Changed can be raised outside the renderer's context, so the re-render is dispatched
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Culture.Changed -= OnCultureChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Applies the selected culture to the thread before the children render, so they format
        // with it.
        Culture.ApplyToCurrentThread();
        if (System.OperatingSystem.IsWindows())
        {
            builder.OpenComponent<Controls.WindowsCaptionButtons>(0);
            builder.CloseComponent();
        }
        // A component type on Config takes priority over RootComponent and Parameters.
        if (Config.ComponentType is not null)
        {
            if (DialogHandle != null)
            {
                // The handle is cascaded under the name "Dialog" so the dialog's content can
                // receive it.
                builder.OpenComponent<CascadingValue<DialogHandle>>(1);
                builder.AddComponentParameter(2, "Value", DialogHandle);
                builder.AddComponentParameter(3, "Name", "Dialog");
                builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(childBuilder =>
                    AddDynamicComponent(childBuilder, 5, Config.ComponentType, (IDictionary<string, object?>?)Config.Parameters)));
                builder.CloseComponent();
            }
            else
            {
                AddDynamicComponent(builder, 8, Config.ComponentType, (IDictionary<string, object?>?)Config.Parameters);
            }
        }
        else
        {
            AddDynamicComponent(builder, 11, RootComponent, Parameters);
        }
        builder.OpenComponent<Controls.DialogPresenter>(14);
        builder.CloseComponent();
        foreach (var overlay in Overlays)
        {
            builder.OpenComponent<DynamicComponent>(15);
            builder.AddComponentParameter(16, "Type", overlay.ComponentType);
            builder.CloseComponent();
        }
    }

    private void AddDynamicComponent(RenderTreeBuilder builder, int sequence, Type? componentType, IDictionary<string, object?>? parameters)
    {
        // Uses sequence numbers sequence through sequence + 2. The callers start at 5, 8 and 11 so
        // the ranges never overlap.
        builder.OpenComponent<DynamicComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, "Type", componentType);
        builder.AddComponentParameter(sequence + 2, "Parameters", parameters);
        // A new culture key makes the renderer discard this DynamicComponent and create a fresh
        // one, so its state is reset.
        builder.SetKey(_cultureKey);
        builder.CloseComponent();
    }
}
