using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using InfiniLore.Lucide;
using CorUI.Controls.Toolbar;

namespace CorUI.Controls;

public class Page : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Scope attribute added to every rendered element so the component's scoped CSS selectors
    /// match markup built by hand here.
    /// </summary>
    private const string ScopeId = "b-d0o9ndcqm5";

    private ElementReference _pageRef;
    private ElementReference _contentRef;
    private IJSObjectReference? _module;
    private bool _scrollStateRegistered;

    [Parameter, EditorRequired]
    public required RenderFragment Content { get; set; }

    /// <summary>
    /// Optional content rendered in a footer below the content area.
    /// </summary>
    [Parameter]
    public required RenderFragment? BottomToolbar { get; set; }

    /// <summary>
    /// Optional title text rendered as the toolbar heading.
    /// </summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Optional Lucide icon rendered before the optional title text in the toolbar.
    /// </summary>
    [Parameter]
    public string? TitleIcon { get; set; }

    /// <summary>
    /// Optional subtitle rendered below the optional title text.
    /// </summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Toolbar items rendered after the optional title content.
    /// </summary>
    [Parameter]
    public RenderFragment? ToolbarItems { get; set; }

    /// <summary>
    /// When true, shows a close button (X) on the right side of the toolbar that closes the nearest parent dialog.
    /// </summary>
    [Parameter]
    public bool ShowDialogCloseButton { get; set; }

    /// <summary>
    /// The accessibility label for the dialog close button. Defaults to "Close".
    /// </summary>
    [Parameter]
    public string DialogCloseLabel { get; set; } = "Close";

    /// <summary>
    /// When true (default), drawer open/close buttons are automatically shown for any drawers present on the page.
    /// Set to false to suppress the automatic drawer buttons.
    /// </summary>
    [Parameter]
    public bool ShowDrawerToggles { get; set; } = true;

    [Parameter]
    public bool HasTransparentBackground { get; set; }

    /// <summary>
    /// When true, the page is rendered with the fill-height style.
    /// </summary>
    [Parameter]
    public bool FillHeight { get; set; }

    /// <summary>
    /// When true, renders a search input inside the toolbar that debounces keystrokes
    /// and notifies an ancestor host via <see cref="SearchTextChanged"/>.
    /// </summary>
    [Parameter]
    public bool ShowSearch { get; set; }

    /// <summary>
    /// Two-way bindable search text. Pair with <see cref="SearchTextChanged"/> for the current value.
    /// </summary>
    [Parameter]
    public string SearchText { get; set; } = "";

    /// <summary>
    /// Placeholder text shown in the search input when <see cref="ShowSearch"/> is true.
    /// </summary>
    [Parameter]
    public string? SearchPlaceholder { get; set; }

    /// <summary>
    /// Invoked after the user's keystrokes have settled for <see cref="SearchDebounce"/> milliseconds.
    /// Listeners should filter/search themselves; Page does not render results.
    /// </summary>
    [Parameter]
    public EventCallback<string> SearchTextChanged { get; set; }

    /// <summary>
    /// Debounce window in milliseconds applied before raising <see cref="SearchTextChanged"/>.
    /// Defaults to 250ms — tune up if a search backend gets hammered, down if local filtering feels sluggish.
    /// </summary>
    [Parameter]
    public int SearchDebounce { get; set; } = 250;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// The header shows when any of title, icon or subtitle is non-empty; an empty string counts as
    /// absent.
    /// </summary>
    private bool HasHeader => !string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(TitleIcon) || !string.IsNullOrEmpty(Subtitle);
    /// <summary>
    /// The toolbar also appears when only ToolbarItems is set, even with no header text.
    /// </summary>
    private bool ShowToolbar => HasHeader || ToolbarItems != null;

    private bool _searchInitialized;
    private string _searchValue = "";
    private CancellationTokenSource? _debounceCts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"cor-ui-page {(ShowToolbar ? "with-toolbar" : "")} {(HasTransparentBackground ? "transparent" : "")} {(FillHeight ? "fill-height" : "")}");
        builder.AddAttribute(2, ScopeId);
        builder.AddElementReferenceCapture(3, value => _pageRef = value);

        if (ShowToolbar)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "cor-ui-toolbar");
            builder.AddAttribute(6, ScopeId);
            builder.OpenComponent<StaticToolbar>(7);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildToolbarContent);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Sequence numbers jump past those used inside the toolbar fragments; each number must
        // stay fixed per position so the renderer can diff frames correctly.
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "cor-ui-content");
        builder.AddAttribute(50, ScopeId);
        builder.AddElementReferenceCapture(51, value => _contentRef = value);
        builder.AddContent(52, Content);
        builder.CloseElement();

        if (BottomToolbar != null)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "cor-ui-bottom-toolbar");
            builder.AddAttribute(55, ScopeId);
            builder.AddContent(56, BottomToolbar);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Holds the action bar, then the search box when ShowSearch is true; both sit inside the
    /// StaticToolbar.
    /// </summary>
    private void BuildToolbarContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolbarActions>(9);
        builder.AddComponentParameter(10, "ShowDialogClose", ShowDialogCloseButton);
        builder.AddComponentParameter(11, "ShowDrawerToggles", ShowDrawerToggles);
        builder.AddComponentParameter(12, "CloseLabel", DialogCloseLabel);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildToolbarActionsContent);
        builder.CloseComponent();

        if (ShowSearch)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "cor-ui-page-search glass");
            builder.AddAttribute(36, ScopeId);
            builder.OpenComponent<LucideIcon>(37);
            builder.AddComponentParameter(38, "Name", "search");
            builder.AddComponentParameter(39, "Size", 16);
            builder.CloseComponent();
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "type", "search");
            builder.AddAttribute(43, "placeholder", SearchPlaceholder);
            builder.AddAttribute(44, "value", _searchValue);
            builder.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            // The search input takes focus when it first appears.
            builder.AddAttribute(46, "autofocus");
            builder.AddAttribute(47, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Title block and spacer render only with a header; the spacer pushes ToolbarItems toward the
    /// far side.
    /// </summary>
    private void BuildToolbarActionsContent(RenderTreeBuilder builder)
    {
        if (HasHeader)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "cor-ui-page-title");
            builder.AddAttribute(16, ScopeId);

            if (!string.IsNullOrEmpty(TitleIcon))
            {
                builder.OpenComponent<LucideIcon>(17);
                builder.AddComponentParameter(18, "Name", TitleIcon);
                builder.AddComponentParameter(19, "Size", 20);
                builder.CloseComponent();
            }

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "cor-ui-page-title-text");
            builder.AddAttribute(22, ScopeId);

            if (!string.IsNullOrEmpty(Title))
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "cor-ui-page-title-main");
                builder.AddAttribute(25, ScopeId);
                builder.AddContent(26, Title);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(Subtitle))
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "cor-ui-page-title-subtitle");
                builder.AddAttribute(29, ScopeId);
                builder.AddContent(30, Subtitle);
                builder.CloseElement();
            }

            builder.CloseElement();
            // Closes the title-text div and then the outer title div.
            builder.CloseElement();

            builder.OpenComponent<Spacer>(32);
            builder.CloseComponent();
        }

        builder.AddContent(33, ToolbarItems);
    }

    protected override void OnParametersSet()
    {
        // SearchText is copied only on the first parameter set; later changes from the parent do
        // not overwrite what the user has typed.
        if (!_searchInitialized)
        {
            _searchValue = SearchText;
            _searchInitialized = true;
        }
    }

    private async Task OnSearchInput(ChangeEventArgs args)
    {
        // A null input value becomes an empty string, so _searchValue is never null.
        _searchValue = args.Value?.ToString() ?? "";

        // Cancelling the previous token makes its pending delay throw, so only the latest
        // keystroke within the window reaches SearchTextChanged; a burst of five quick keystrokes
        // raises one callback.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;

        try
        {
            // With the default 250, the callback fires 250 ms after the last keystroke; any
            // keystroke inside that window restarts the wait.
            await Task.Delay(SearchDebounce, token);
            // Reads the field rather than a captured copy, so the value sent is whatever the input
            // held when the delay ended.
            await SearchTextChanged.InvokeAsync(_searchValue);
        }
        catch (TaskCanceledException)
        {
            // Superseded by a newer keystroke — nothing to do.
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (ShowToolbar)
        {
            // The module is imported once and reused; it is imported only after a render that
            // shows the toolbar.
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/Page.razor.js");
            // Registration is retried on each render until the script reports success, and skipped
            // once it has.
            if (!_scrollStateRegistered)
            {
                // Both element references are filled in by the capture callbacks during rendering,
                // so they are valid only after render, which is why this runs here.
                _scrollStateRegistered = await _module.InvokeAsync<bool>("registerTitlebarScrollState", _pageRef, _contentRef);
            }
        }
        else if (_scrollStateRegistered && _module != null)
        {
            await _module.InvokeVoidAsync("unregisterTitlebarScrollState", _pageRef);
            _scrollStateRegistered = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops any pending debounce so SearchTextChanged is not raised after the component is
        // gone.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();

        try
        {
            if (_module != null)
            {
                // Unregisters before the module is disposed, since the call needs the live module
                // reference.
                if (_scrollStateRegistered)
                {
                    await _module.InvokeVoidAsync("unregisterTitlebarScrollState", _pageRef);
                }

                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // Likely during circuit shutdown / refresh.
        }
    }
}
