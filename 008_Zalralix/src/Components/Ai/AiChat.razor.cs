using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.Ai.Chat;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Providers;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Components.Ai;

/// <summary>
/// The assistant conversation itself: transcript, composer and quick actions.
///
/// It renders a <see cref="Session"/> rather than owning one, so the same markup can be hosted inside the
/// dock panel or in a window of its own.
/// </summary>
public class AiChat : ComponentBase, IDisposable
{
    /// <summary>
    /// Key of the conversation to render.
    ///
    /// The session is resolved from <see cref="IAiChatService"/> by this key and created there when it does
    /// not exist yet.
    /// </summary>
    [Parameter, EditorRequired]
    public required string SessionKey { get; set; }

    /// <summary>When hosted inside the dock panel none of its own header is wanted.</summary>
    [Parameter]
    public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// True when this chat is rendered inside the dock panel rather than a window of its own.
    ///
    /// Adds the <c>embedded</c> class to the root element, so the styling can adapt to sitting on the window
    /// background rather than on its own surface.
    /// </summary>
    [Parameter]
    public bool Embedded { get; set; } = true;

    /// <summary>
    /// Called when the conversation has been moved out into a window of its own.
    ///
    /// The button that opens the separate window is only shown when this is bound.
    /// </summary>
    [Parameter]
    public EventCallback OnDetached { get; set; }

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IAiChatService ChatService { get; set; } = null!;
    [Inject] private IChatClientFactory ClientFactory { get; set; } = null!;
    [Inject] private IDataTableService DataTableService { get; set; } = null!;
    [Inject] private IServiceProvider ScopedServices { get; set; } = null!;

    /// <summary>
    /// The session being rendered, resolved from <see cref="SessionKey"/>.
    /// </summary>
    private AiChatSession Session { get; set; } = null!;
    private string _input = string.Empty;

    private bool _configured;
    private AiProviderStatus? _status;
    private int _selectedCount;
    private string? _bundleName;

    // Sized for roughly 65 characters per line plus a reply being streamed next to the question, because
    // that is the comparison the user actually makes while reading a result.
    private const int WindowWidth = 620;
    private const int WindowHeight = 820;

    private bool CanSend => _configured && !String.IsNullOrWhiteSpace(_input);

    private string StatusText
    {
        get
        {
            if (Session.IsBusy)
            {
                // A decision is a hard stop, so it gets the sentence that says so rather than "Working…".
                var last = Session.Items.LastOrDefault();

                // Only the last transcript item is inspected. A pending card further up reads as
                // "Thinking…" once something newer has been appended.
                switch (last)
                {
                    case PermissionRequestItem { IsPending: true }:
                        return L["Waiting for your permission"];
                    case QuestionItem { IsPending: true }:
                        return L["Waiting for your answer"];
                    case ToolCallItem { State: ToolCallState.Running } tool:
                        return L["Running: {0}", tool.Title];
                }

                return L["Thinking…"];
            }

            // When idle, the subtitle shows the provider and model. If status has not loaded yet
            // or the provider is unconfigured, it shows "Not configured".
            return _status is { IsConfigured: true }
                ? $"{_status.DisplayName} · {_status.Model}"
                : L["Not configured"];
        }
    }

    private IEnumerable<string> Suggestions
    {
        get
        {
            // Suggestions are ordered with selection first, then table, then the generic prompt.
            // "What can you do?" is always offered, even with nothing selected and no table open.
            if (_selectedCount > 1)
                yield return L["Compare the selected measurements"];
            else if (_selectedCount == 1)
                yield return L["Explain the selected measurement"];

            if (!String.IsNullOrEmpty(_bundleName))
            {
                yield return L["Summarise this table"];
                yield return L["Find outliers in this table"];
            }

            yield return L["What can you do?"];
        }
    }

    /// <summary>True while the assistant is waiting on a question that may be answered with free text.</summary>
    private bool HasPendingFreeTextQuestion =>
        Session.Items.OfType<QuestionItem>().Any(question => question.IsPending && question.AllowFreeText);

    protected override void OnInitialized()
    {
        BindSession();

        // Refreshes the "what does the assistant know" line when the user picks something in the tree.
        DataTableService.SelectedMeasurements.CollectionChanged += OnSelectionChanged;

        // The context is read once here so the first render already shows the table and selection
        // chips. After that, only selection changes refresh it.
        RefreshContext();
    }

    protected override async Task OnInitializedAsync()
    {
        // Until the status call completes, _configured stays false. The composer and suggestions
        // are disabled during that first render.
        await RefreshStatus();
    }

    protected override void OnParametersSet()
    {
        BindSession();
    }

    /// <summary>
    /// Keeps <see cref="Session"/> on the conversation identified by <see cref="SessionKey"/>, swapping the
    /// change handlers when that key points at somewhere else.
    ///
    /// Called from both <see cref="OnInitialized"/> and <see cref="OnParametersSet"/>: re-running it for the
    /// same key is a no-op, so the handlers cannot end up doubled whichever of the two fires.
    /// </summary>
    private void BindSession()
    {
        var session = ChatService.GetOrCreate(SessionKey);

        // Binding to the session already bound is a no-op. This is what keeps the Changed handler
        // from being attached twice.
        if (ReferenceEquals(session, Session))
            return;

        // Session is null on the first call from OnInitialized, so there is nothing to detach yet.
        if (Session != null)
            Session.Changed -= OnSessionChanged;

        Session = session;
        Session.Changed += OnSessionChanged;
    }

    /// <summary>
    /// Clears the conversation being shown.
    ///
    /// Called by the header's "New chat" button. Deliberately on <see cref="Session"/> rather than on the
    /// service, so it behaves identically whether the conversation is the panel's or a floating chat's.
    /// </summary>
    public Task NewChat()
    {
        Session.Reset();
        return Task.CompletedTask;
    }

    private async Task RefreshStatus()
    {
        _status = await ClientFactory.GetStatus();
        _configured = _status.IsConfigured;
    }

    private void RefreshContext()
    {
        _selectedCount = DataTableService.SelectedMeasurements.Count;
        _bundleName = DataTableService.Bundle?.Name;
    }

    private void OnSelectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        RefreshContext();
        // The selection collection can change outside a render. InvokeAsync queues the re-render
        // on the renderer's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    private void OnSessionChanged()
    {
        // A turn runs off the renderer's thread, so the change is marshalled back before re-rendering.
        InvokeAsync(StateHasChanged);
    }

    private Task SendInput()
    {
        // The box is cleared before the send starts, so the text cannot be sent twice by a second
        // click while the turn begins.
        var text = _input;
        _input = string.Empty;

        return Send(text);
    }

    /// <summary>
    /// Sends <paramref name="text"/>, or answers the pending question when there is one waiting for free
    /// text.
    ///
    /// That second case is what makes <c>AllowFreeText</c> usable at all: the assistant has stopped and is
    /// waiting on us, so opening another turn would just park a second tool call behind it.
    /// </summary>
    private async Task Send(string text)
    {
        // The IsBusy check sits after the question check, so free text still reaches a pending
        // question while a turn is running.
        if (!_configured || String.IsNullOrWhiteSpace(text))
            return;

        // When a free-text question is pending, the text answers it instead of starting a turn.
        // The Trim keeps stray spaces or newlines out of the answer.
        var pending = Session.Items.OfType<QuestionItem>().LastOrDefault(question => question.IsPending);

        if (pending is { AllowFreeText: true })
        {
            pending.Resolve(text.Trim());
            return;
        }

        if (Session.IsBusy)
            return;

        // Off the scoped-services thread: a turn can run for a long while, and blocking here would stop
        // the UI from taking the cancel/permission input the turn is waiting on.
        _ = Task.Run(() => Session.Send(text));
    }

    private async Task OnInputKeyUp(KeyboardEventArgs args)
    {
        if (args.Key != "Enter" || args.ShiftKey)
            return;

        // The keyup fires after the textarea has already taken the Enter as a newline, so trailing
        // CR/LF is stripped before the text is used. Shift+Enter was filtered out above, so a real
        // line break stays in the box.
        var text = _input.TrimEnd('\n', '\r');

        // While a turn runs and nothing waits on free text, the line stays in the box for later.
        if (Session.IsBusy && !HasPendingFreeTextQuestion)
        {
            _input = text;
            return;
        }

        _input = string.Empty;

        // A pending free-text question takes a non-blank line as its answer; anything else goes through Send.
        var pending = Session.Items.OfType<QuestionItem>().LastOrDefault(question => question.IsPending);

        // A blank line does not count as an answer, because the question would then resolve to
        // nothing. It falls through to Send, which ignores blank text.
        if (pending is { AllowFreeText: true } && !String.IsNullOrWhiteSpace(text))
        {
            pending.Resolve(text.Trim());
            return;
        }

        await Send(text);
    }

    private async Task Configure()
    {
        await ApiKeyDialog.Open();
        await RefreshStatus();

        // If the key dialog still leaves no configured provider, the full Settings window is
        // opened as the next step.
        if (!_configured)
            await CorWindow.OpenOrShow<Settings>();
    }

    /// <summary>
    /// Moves the conversation out of the docked panel and into a window, then notifies the host.
    ///
    /// The window shares this scope's data table service, so it sees the same open table and selection.
    /// </summary>
    private async Task Detach()
    {
        // Each detach creates a fresh window id, so detaching again opens another window rather
        // than reusing one.
        await CorWindow.Open(new WindowConfiguration
        {
            Id = Guid.NewGuid().ToString("N"),
            ComponentType = typeof(AiChatWindow),
            WindowType = typeof(AiChatWindow),
            Title = L["AI Assistant"],
            Width = WindowWidth,
            Height = WindowHeight,

            // The key, not the conversation itself: the window component reads this and picks up the live
            // session.
            Parameters = new Dictionary<string, object?>
            {
                [nameof(SessionKey)] = SessionKey,
            },

            WindowsWindowOptions = new WindowsWindowOptions
            {
                Backdrop = WindowsBackdrop.Acrylic,
            },

            ParentServices = ScopedServices,
            SharedServiceTypes = [typeof(IDataTableService)],
        });

        // The host is notified only after the window has been opened, so it can drop its docked
        // copy without the conversation disappearing in between.
        await OnDetached.InvokeAsync();
    }

    /// <summary>
    /// Writes a measurement reference the way the user knows it: "#1 · Sample", falling back to the name
    /// alone and then to the id itself.
    ///
    /// Used when turning the model's text into markup, so a raw GUID never reaches the screen unless there
    /// is genuinely nothing else to show.
    /// </summary>
    private string DescribeMeasurement(string id)
    {
        // -1 marks "no index known". Examples: index 3 with name "Sample" gives "#3 · Sample",
        // index 3 with no name gives "#3", no index but a name gives "Sample", and neither gives
        // the id unchanged.
        var index = DataTableService.IdIndexMap.TryGetValue(id, out int found) ? found : -1;
        DataTableService.IdNameMap.TryGetValue(id, out string? name);

        if (index < 0)
            return !String.IsNullOrWhiteSpace(name) ? name : id;

        return String.IsNullOrWhiteSpace(name) ? $"#{index}" : $"#{index} · {name}";
    }

    private string DecisionLabel(AiPermissionDecision? decision)
    {
        // A null decision falls into the default arm and reads as Denied.
        return decision switch
        {
            AiPermissionDecision.Allow => L["Allowed once"],
            AiPermissionDecision.AllowAlways => L["Always allowed"],
            _ => L["Denied"],
        };
    }

    /// <summary>
    /// Turns one tool argument into the text the permission card shows.
    ///
    /// The value arrives as whatever the arguments carried after the JSON round-trip, so a string can show
    /// up as a <c>JsonElement</c> rather than as a .NET string. Matching only the .NET types would show a
    /// <c>JsonElement</c> by its type name instead of its content. Strings are shown bare, lists are joined
    /// and a missing value is shown as a dash.
    /// </summary>
    private static string FormatArgument(object? value)
    {
        // The order of the cases matters. A string is also IEnumerable, so it must match before
        // the list case, or it would be split into characters joined by commas. Examples: a
        // JsonElement string "abc" gives abc, a JsonElement array gives its raw JSON such as
        // [1,2], a List of "a" and "b" gives "a, b", and null gives a dash.
        var text = value switch
        {
            string s => s,
            System.Text.Json.JsonElement json => json.ValueKind == System.Text.Json.JsonValueKind.String
                ? json.GetString() ?? ""
                : json.GetRawText(),
            System.Collections.IEnumerable many => String.Join(", ", many.Cast<object>().Select(FormatArgument)),
            null => "–",
            _ => value.ToString() ?? "",
        };

        return text;
    }

    public void Dispose()
    {
        // The selection collection belongs to a shared service and outlives this component.
        // Without this unsubscribe, it would keep the component alive and keep calling
        // StateHasChanged on it.
        DataTableService.SelectedMeasurements.CollectionChanged -= OnSelectionChanged;

        if (Session != null)
            Session.Changed -= OnSessionChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Null pieces interpolate as empty, so the class string reads "ai-chat  " plus whichever
        // modifiers apply.
        builder.AddAttribute(1, "class", $"ai-chat {(Session.IsBusy ? "busy" : null)} {(Embedded ? "embedded" : null)}");

        if (ShowHeader)
            builder.AddContent(2, RenderHeader);

        builder.AddContent(3, RenderTranscript);
        // Literal whitespace between sibling blocks keeps the same inline spacing the markup would
        // have.
        builder.AddMarkupContent(4, " ");
        builder.AddContent(5, RenderComposer);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "ai-chat-head");

        builder.OpenComponent<AiGlyph>(2);
        builder.AddComponentParameter(3, "Active", Session.IsBusy);
        builder.AddComponentParameter(4, "Size", 26);
        builder.CloseComponent();
        builder.AddMarkupContent(5, " ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ai-chat-titles");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ai-chat-title");
        // A session without a title falls back to the generic assistant name.
        builder.AddContent(10, Session.Title ?? L["AI Assistant"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "ai-chat-subtitle");
        builder.AddContent(14, StatusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");

        builder.OpenComponent<Spacer>(16);
        builder.CloseComponent();
        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "icon small");
        builder.AddAttribute(20, "title", L["New chat"].Value);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewChat));
        // The button is disabled when the session is empty, since there is nothing to clear.
        builder.AddAttribute(22, "disabled", Session.IsEmpty);
        builder.AddContent(23, Icon("square-pen", 16));
        builder.CloseElement();

        if (OnDetached.HasDelegate)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "icon small");
            builder.AddAttribute(26, "title", L["Open in separate window"].Value);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Detach));
            builder.AddContent(28, Icon("app-window", 16));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderTranscript(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-chat-transcript");

        if (Session.IsEmpty)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ai-chat-hero");

            builder.OpenComponent<AiGlyph>(4);
            builder.AddComponentParameter(5, "Active", false);
            builder.AddComponentParameter(6, "Size", 56);
            builder.CloseComponent();
            builder.AddMarkupContent(7, " ");

            builder.OpenElement(8, "h2");
            builder.AddContent(9, L["Ask anything about your measurements"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(10, " ");

            builder.OpenElement(11, "p");
            builder.AddContent(12, L["The assistant sees what is open, can read your tables and can operate the app for you. Actions that change something always ask for your permission first."].Value);
            builder.CloseElement();

            if (!_configured)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "ai-chat-notice");
                builder.AddContent(15, Icon("key-round", 16));
                builder.AddMarkupContent(16, " ");
                builder.OpenElement(17, "span");
                builder.AddContent(18, L["The AI assistant is not configured yet."].Value);
                builder.CloseElement();
                builder.AddMarkupContent(19, " ");
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "small primary");
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Configure));
                builder.AddContent(23, L["Set up"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "ai-chat-suggestions");

                foreach (var suggestion in Suggestions)
                {
                    builder.OpenElement(26, "button");
                    builder.AddAttribute(27, "class", "ai-chat-suggestion");
                    // The foreach variable is fresh per iteration, so each button sends its own
                    // suggestion. This path skips _input, so whatever is typed in the box is left
                    // untouched.
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Send(suggestion)));
                    builder.AddContent(29, suggestion);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ai-chat-items");

            // Items are walked newest first, so the latest turn renders at the top of the list.
            // SetKey on item.Id lets the diff keep each item's DOM across updates instead of
            // rebuilding rows by position as items are added.
            foreach (var item in Enumerable.Reverse(Session.Items))
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "ai-chat-item");
                builder.SetKey(item.Id);
                builder.AddContent(34, RenderItem(item));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderComposer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "ai-chat-composer");

        if (_selectedCount > 0 || !String.IsNullOrEmpty(_bundleName))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ai-chat-context");

            if (!String.IsNullOrEmpty(_bundleName))
            {
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "class", "ai-chat-chip");
                builder.AddContent(6, Icon("table", 12));
                builder.AddContent(7, " ");
                builder.AddContent(8, _bundleName);
                builder.CloseElement();
            }

            if (_selectedCount > 0)
            {
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "ai-chat-chip accent");
                builder.AddContent(11, Icon("check-check", 12));
                builder.AddContent(12, " ");
                builder.AddContent(13, L["{0} selected", _selectedCount].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ai-chat-input");

        builder.OpenElement(16, "textarea");
        builder.AddAttribute(17, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnInputKeyUp));
        builder.AddAttribute(18, "rows", "1");
        builder.AddAttribute(19, "placeholder", L["Message the assistant…"].Value);
        builder.AddAttribute(20, "disabled", !_configured);
        // FormatValue, the binder and SetUpdatesAttributeName form the expanded two-way bind. The
        // binder updates _input on every input event, which is what CanSend and the keyup handler
        // read.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_input));
        builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _input = value, _input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // While busy, the button becomes Stop. The exception is a pending free-text question,
        // which keeps Send so the user can answer from the composer.
        if (Session.IsBusy && !HasPendingFreeTextQuestion)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "ai-chat-send stop");
            builder.AddAttribute(25, "title", L["Stop"].Value);
            // Stop calls Session.Cancel directly, so it works the same for the panel and for a
            // detached window.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.Cancel));
            builder.AddContent(27, Icon("square", 14));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "ai-chat-send");
            builder.AddAttribute(30, "title", L["Send"].Value);
            // This is the same busy condition as the branch above. As a result, Send is disabled
            // only for an unconfigured provider or blank input.
            builder.AddAttribute(31, "disabled", !CanSend || (Session.IsBusy && !HasPendingFreeTextQuestion));
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendInput));
            builder.AddContent(33, Icon("arrow-up", 16));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private RenderFragment RenderItem(AiChatItem item)
    {
        return item switch
        {
            UserMessageItem user => RenderUserMessage(user),
            AssistantMessageItem assistant => RenderAssistantMessage(assistant),
            ToolCallItem tool => RenderToolCall(tool),
            PermissionRequestItem permission => RenderPermission(permission),
            QuestionItem question => RenderQuestion(question),
            ErrorItem error => RenderError(error),
            _ => builder => { },
        };
    }

    private static RenderFragment RenderUserMessage(UserMessageItem message) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-bubble user selectable");
        builder.AddContent(2, message.Text);
        builder.CloseElement();
    };

    private RenderFragment RenderAssistantMessage(AssistantMessageItem message) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"ai-bubble assistant selectable {(message.IsStreaming ? "streaming" : null)}");
        builder.AddContent(2, AiMarkdown.Render(message.Text, DescribeMeasurement));
        builder.CloseElement();
    };

    private RenderFragment RenderToolCall(ToolCallItem tool) => builder =>
    {
        builder.OpenElement(0, "div");
        // The ToolCallState name is lowercased into a CSS class, for example "running",
        // "succeeded" or "denied".
        builder.AddAttribute(1, "class", "ai-tool " + tool.State.ToString().ToLowerInvariant());

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "ai-tool-icon");
        // Any state other than running, succeeded or denied shows the warning triangle.
        builder.AddContent(4, tool.State switch
        {
            ToolCallState.Running => Icon("loader-circle", 14, "spin"),
            ToolCallState.Succeeded => Icon("check", 14),
            ToolCallState.Denied => Icon("ban", 14),
            _ => Icon("triangle-alert", 14),
        });
        builder.CloseElement();
        builder.AddMarkupContent(5, " ");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ai-tool-title");
        builder.AddContent(8, tool.Title);
        builder.CloseElement();

        // Only write-access tools get the "Action" badge. Read-only tool calls show title and
        // detail alone.
        if (tool.Access == AiToolAccess.Write)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "ai-tool-badge");
            builder.AddContent(11, L["Action"].Value);
            builder.CloseElement();
        }

        if (!String.IsNullOrEmpty(tool.Detail))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "ai-tool-detail");
            builder.AddContent(14, tool.Detail);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private RenderFragment RenderPermission(PermissionRequestItem permission) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-card permission " + (permission.IsPending ? "pending" : "resolved"));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ai-card-head");
        builder.AddContent(4, Icon("shield-check", 16));
        builder.AddMarkupContent(5, " ");
        builder.OpenElement(6, "span");
        builder.AddContent(7, L["The assistant wants to: {0}", permission.Request.Tool.Title].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The argument list is omitted entirely when the tool was called without arguments.
        if (permission.Request.Arguments.Count > 0)
        {
            builder.OpenElement(8, "dl");
            builder.AddAttribute(9, "class", "ai-card-arguments");

            foreach (var (name, value) in permission.Request.Arguments)
            {
                builder.OpenElement(10, "dt");
                builder.AddContent(11, name);
                builder.CloseElement();
                builder.AddMarkupContent(12, " ");
                builder.OpenElement(13, "dd");
                builder.AddContent(14, FormatArgument(value));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Once resolved, the buttons are replaced by the decision label, so a second decision
        // cannot be made from the card.
        if (permission.IsPending)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ai-card-actions");

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "small primary");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { permission.Resolve(AiPermissionDecision.Allow); }));
            builder.AddContent(20, L["Allow once"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(21, " ");

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "small");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { permission.Resolve(AiPermissionDecision.AllowAlways); }));
            builder.AddContent(25, L["Always allow"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(26, " ");

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "small");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { permission.Resolve(AiPermissionDecision.Deny); }));
            builder.AddContent(30, L["Deny"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "ai-card-result");
            builder.AddContent(33, DecisionLabel(permission.Decision));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private RenderFragment RenderQuestion(QuestionItem question) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-card question " + (question.IsPending ? "pending" : "resolved"));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ai-card-head");
        builder.AddContent(4, Icon("message-circle-question", 16));
        builder.AddMarkupContent(5, " ");
        builder.OpenElement(6, "span");
        builder.AddContent(7, question.Question);
        builder.CloseElement();
        builder.CloseElement();

        if (question.IsPending)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "ai-card-actions wrap");

            foreach (var option in question.Options)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "small");
                // Each button captures its own option and resolves the question with that exact
                // text.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { question.Resolve(option); }));
                builder.AddContent(13, option);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (question.AllowFreeText)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "ai-card-hint");
                builder.AddContent(16, L["Or type your answer below."].Value);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ai-card-result");
            builder.AddContent(19, question.Answer);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private static RenderFragment RenderError(ErrorItem error) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-error");
        builder.AddContent(2, Icon("triangle-alert", 14));
        builder.OpenElement(3, "span");
        builder.AddContent(4, error.Message);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Lucide icon fragments get an optional extra class, for example "spin" for the running tool
    /// indicator.
    /// </summary>
    private static RenderFragment Icon(string name, int size, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);

        if (cssClass != null)
            builder.AddComponentParameter(2, "Class", cssClass);

        builder.AddComponentParameter(3, "Size", size);
        builder.CloseComponent();
    };
}
