/*
 * Renders a plain text input whose typing, masking and formatting are done by a JavaScript module
 * attached after the first render. The attach call sends Mask, MaxDecimals, AllowNegative,
 * SelectAllOnFocus and the starting Value once. After that, only Value changes from the parent are
 * pushed, through setValue. The script reports committed text back through OnValueCommitted.
 * _lastCommitted holds the value both sides last agreed on, so a change passed in either direction
 * is not sent back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CorUI.Controls;

public class NumberInput : ComponentBase, IAsyncDisposable
{
    private const string ScopeAttribute = "b-z4c748hp43";

    private ElementReference _input;
    private IJSObjectReference? _module;
    private DotNetObjectReference<NumberInput>? _ref;
    /// <summary>
    /// The last value either received from the script or pushed to it; both directions compare
    /// against it.
    /// </summary>
    private string? _lastCommitted;
    /// <summary>
    /// Set only after attach finishes, so parameter updates arriving earlier are not sent to an
    /// input the script does not yet manage.
    /// </summary>
    private bool _attached;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", "cor-number-input " + Class);
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "inputmode", InputMode);
        builder.AddAttribute(5, "placeholder", Placeholder);
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, ScopeAttribute);
        builder.AddElementReferenceCapture(8, value => _input = value);
        builder.CloseElement();
    }

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    [Parameter]
    public string? Mask { get; set; }

    [Parameter]
    public int? MaxDecimals { get; set; }

    [Parameter]
    public bool AllowNegative { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool SelectAllOnFocus { get; set; } = true;

    [Parameter]
    public string Class { get; set; } = "";

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? Id { get; set; }

    // "numeric" gives the 0-9 pad on mobile; "decimal" adds the decimal point.
    private string InputMode => Mask is not null ? "numeric" : "decimal";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        _module = await Js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/CorUI/Controls/NumberInput.razor.js");
        _ref = DotNetObjectReference.Create(this);
        // Recorded before attach so the initial value sent with the options is not pushed again as
        // a change.
        _lastCommitted = Value;
        await _module.InvokeVoidAsync("attach", _input, _ref,
            new { Mask, MaxDecimals, AllowNegative, SelectAllOnFocus, Value });
        _attached = true;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Skips when Value equals what was last committed, which covers the parent echoing back a
        // value the script just reported.
        if (!_attached || _module is null || Value == _lastCommitted)
            return;

        _lastCommitted = Value;
        await _module.InvokeVoidAsync("setValue", _input, Value);
    }

    [JSInvokable]
    public async Task OnValueCommitted(string? value)
    {
        if (value == _lastCommitted)
            return;

        _lastCommitted = value;
        // Updated locally so a re-render before the parent rebinds still matches _lastCommitted
        // and triggers no setValue.
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// Detaches the script and releases the module; a disconnected JS runtime is ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                await _module.InvokeVoidAsync("detach", _input);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }

        _ref?.Dispose();
    }
}
