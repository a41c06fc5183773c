/*
 * Shows the saved conversations as a clickable list grouped by age, highlights the one the bound
 * session has open, and offers per-chat delete, delete-all and an optional right-click menu. The
 * list is loaded from the store on initialization and reloaded whenever the store raises Changed.
 * The session's Changed event only refreshes the highlight. Both subscriptions are set up in
 * OnInitializedAsync and OnParametersSet and removed in Dispose, and the render tree is written by
 * hand with fixed sequence numbers.
 */
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services.Ai.Chat;

namespace Zalralix.Components.Ai;

public class AiHistoryList : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to each element this component renders itself, but not to the
    /// child components it hosts.
    /// </summary>
    private const string ScopeAttribute = "b-5qormtlqqp";

    private IReadOnlyList<AiConversationSummary> _conversations = Array.Empty<AiConversationSummary>();
    /// <summary>
    /// Holds the session whose Changed event is subscribed, so a new Session parameter can be told
    /// apart and the old handler removed.
    /// </summary>
    private AiChatSession? _boundSession;
    private string? _activeId;
    private Menu? _contextMenu;
    /// <summary>
    /// Set by a right-click and read when the context menu content renders, so the menu acts on the
    /// entry that was clicked last.
    /// </summary>
    private AiConversationSummary? _contextConversation;

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IAiConversationStore Store { get; set; } = null!;
    [Inject] private IAlertService Alerts { get; set; } = null!;

    /// <summary>The current chat, which the list keeps in step with as it changes.</summary>
    [Parameter, EditorRequired] public required AiChatSession Session { get; set; }

    /// <summary>Fires when the user opens a chat or deletes all chats, so a host drawer can close.</summary>
    [Parameter] public EventCallback OnLeave { get; set; }

    /// <summary>
    /// Gives the conversations a right-click menu: open, or delete. Off by default.
    /// </summary>
    [Parameter] public bool EnableContextMenu { get; set; }

    protected override async Task OnInitializedAsync()
    {
        Store.Changed += OnStoreChanged;
        await Refresh();
    }

    protected override void OnParametersSet()
    {
        // The comparison is by reference, so only a different session instance triggers
        // resubscription, not a re-render with the same session.
        if (ReferenceEquals(_boundSession, Session)) return;

        // Without this unsubscribe, a replaced session would keep calling into this component.
        if (_boundSession is not null)
            _boundSession.Changed -= OnSessionChanged;

        _boundSession = Session;
        _activeId = Session.ConversationId;
        Session.Changed += OnSessionChanged;
    }

    private async Task Refresh()
    {
        _conversations = await Store.List();
    }

    /// <summary>
    /// The store event may be raised outside the renderer's context, so InvokeAsync moves both the
    /// reload and the re-render onto it.
    /// </summary>
    private void OnStoreChanged() => InvokeAsync(async () =>
    {
        await Refresh();
        StateHasChanged();
    });

    /// <summary>Only the highlight needs this; the list itself is unchanged by switching.</summary>
    private void OnSessionChanged()
    {
        if (_activeId == Session.ConversationId)
            return;

        _activeId = Session.ConversationId;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Groups the chats by age: today, yesterday, the previous 7 and 30 days, then older.
    /// </summary>
    private IEnumerable<Group> Groups()
    {
        // Days are counted between local calendar dates, not elapsed hours, so a chat from 23:50
        // yesterday counts as 1 even ten minutes later.
        var today = DateTime.Today;

        // GroupBy keeps groups in the order their first member appears and members in their
        // original order, so the display order follows what Store.List returns.
        return _conversations.GroupBy(conversation =>
        {
            // For example, 0 or a negative value (a future timestamp) gives Today, 5 gives
            // Previous 7 days, 7 gives Previous 30 days, and 30 gives Older.
            var days = (today - conversation.Updated.LocalDateTime.Date).Days;
            return days switch
            {
                <= 0 => L["Today"].Value,
                1 => L["Yesterday"].Value,
                < 7 => L["Previous 7 days"].Value,
                < 30 => L["Previous 30 days"].Value,
                _ => L["Older"].Value
            };
        })
        .Select(group => new Group(group.Key, group.ToList()));
    }

    private string NameOf(AiConversationSummary conversation)
        => string.IsNullOrWhiteSpace(conversation.Title) ? L["Untitled chat"] : conversation.Title;

    /// <summary>
    /// Builds a two-line tooltip: the name, then the relative age and the message count.
    /// </summary>
    private string Describe(AiConversationSummary conversation)
        => $"{NameOf(conversation)}\n{Ago(conversation.Updated)} · {L.Plural(conversation.MessageCount, "{0} message", "{0} messages")}";

    private async Task Open(AiConversationSummary conversation)
    {
        // The host is notified before the session loads, so a surrounding drawer or menu closes
        // first.
        await OnLeave.InvokeAsync();
        await Session.Open(conversation.Id);
    }

    private async Task OpenContextMenu(MouseEventArgs args, AiConversationSummary conversation)
    {
        // Stored even when the menu is disabled or not yet captured, in which case nothing opens.
        _contextConversation = conversation;

        if (EnableContextMenu && _contextMenu is not null)
            await _contextMenu.OpenAt(args.ClientX, args.ClientY);
    }

    private async Task Delete(AiConversationSummary conversation)
    {
        // The list itself changes only through Refresh, so it updates when the store raises
        // Changed, not here.
        await Store.Delete(conversation.Id);

        // Resets the session only if it still points at the deleted conversation, so the open chat
        // never refers to a removed id.
        if (conversation.Id == Session.ConversationId)
            Session.Reset();
    }

    private async Task DeleteAll()
    {
        // The host closes before the confirmation appears, and stays closed even if the user
        // cancels.
        await OnLeave.InvokeAsync();

        if (!await Alerts.ShowConfirm(
                L["Delete all chats"],
                L["All saved chats are deleted from this computer. This cannot be undone."],
                new AlertConfirmOptions { ConfirmButton = L["Delete all"], Style = AlertStyle.Danger }))
            return;

        await Store.DeleteAll();
        Session.Reset();
    }

    private string Ago(DateTimeOffset time)
    {
        // Worked example: 45 seconds gives "just now", 90 minutes gives "1 h ago" because the int
        // cast truncates 1.5, three days gives the weekday and time, and older times give the
        // short date. A future time has negative elapsed and so reads "just now".
        var elapsed = DateTimeOffset.Now - time;

        if (elapsed.TotalMinutes < 1) return L["just now"];
        if (elapsed.TotalHours < 1) return L["{0} min ago", (int)elapsed.TotalMinutes];
        if (elapsed.TotalDays < 1) return L["{0} h ago", (int)elapsed.TotalHours];
        if (elapsed.TotalDays < 7) return time.LocalDateTime.ToString("dddd, t");
        return time.LocalDateTime.ToString("d");
    }

    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;

        if (_boundSession is not null)
            _boundSession.Changed -= OnSessionChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constant literals, as Blazor's diffing expects; the loop bodies
        // reuse the same numbers on each pass and rely on SetKey for identity.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-history");
        builder.AddAttribute(2, ScopeAttribute);

        if (_conversations.Count == 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ai-history-empty");
            builder.AddAttribute(5, ScopeAttribute);
            builder.AddContent(6, L["Your chats appear here once you have sent a message."].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ai-history-groups");
            builder.AddAttribute(9, ScopeAttribute);

            foreach (var group in Groups())
            {
                builder.OpenElement(10, "section");
                builder.AddAttribute(11, "class", "ai-history-group");
                builder.AddAttribute(12, ScopeAttribute);
                // Keying by label lets Blazor match groups across renders when a chat moves
                // between groups.
                builder.SetKey(group.Label);

                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "ai-history-group-title");
                builder.AddAttribute(15, ScopeAttribute);
                builder.AddContent(16, group.Label);
                builder.CloseElement();

                foreach (var conversation in group.Conversations)
                {
                    var active = conversation.Id == Session.ConversationId;

                    builder.OpenElement(17, "div");
                    // Only the entry whose id equals the session's current conversation id gets
                    // the active class.
                    builder.AddAttribute(18, "class", "ai-history-entry " + (active ? "active" : null));
                    builder.AddAttribute(19, "oncontextmenu",
                        EventCallback.Factory.Create<MouseEventArgs>(this, args => OpenContextMenu(args, conversation)));
                    // The browser's own context menu is suppressed only when the custom menu is
                    // enabled; otherwise right-click behaves as usual.
                    builder.AddEventPreventDefaultAttribute(20, "oncontextmenu", EnableContextMenu);
                    builder.AddAttribute(21, ScopeAttribute);
                    // Keying by id keeps each entry's DOM and child components tied to its
                    // conversation when the list reorders after a refresh.
                    builder.SetKey(conversation.Id);

                    builder.OpenComponent<NavigationButton>(22);
                    builder.AddComponentParameter(23, "Active", active);
                    builder.AddComponentParameter(24, "Click", EventCallback.Factory.Create(this, () => Open(conversation)));
                    builder.AddComponentParameter(25, "title", Describe(conversation));
                    builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenElement(27, "span");
                        content.AddAttribute(28, "class", "ai-history-name");
                        content.AddAttribute(29, ScopeAttribute);
                        content.AddContent(30, NameOf(conversation));
                        content.CloseElement();
                    }));
                    builder.CloseComponent();

                    builder.AddMarkupContent(31, " ");

                    // The delete button is a sibling of NavigationButton rather than inside it, so
                    // clicking it does not also open the chat.
                    builder.OpenElement(32, "button");
                    builder.AddAttribute(33, "type", "button");
                    builder.AddAttribute(34, "class", "icon small ai-history-delete");
                    builder.AddAttribute(35, "title", L["Delete chat"].Value);
                    builder.AddAttribute(36, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(conversation)));
                    builder.AddAttribute(37, ScopeAttribute);
                    builder.OpenComponent<LucideIcon>(38);
                    builder.AddComponentParameter(39, "Name", "trash-2");
                    builder.AddComponentParameter(40, "Size", 14);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            builder.AddMarkupContent(41, " ");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "small ai-history-clear");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAll));
            builder.AddAttribute(46, ScopeAttribute);
            builder.OpenComponent<LucideIcon>(47);
            builder.AddComponentParameter(48, "Name", "trash");
            builder.AddComponentParameter(49, "Size", 14);
            builder.CloseComponent();
            builder.AddMarkupContent(50, " ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, ScopeAttribute);
            builder.AddContent(53, L["Delete all chats"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The menu is rendered outside the list container and only when enabled, so _contextMenu
        // stays null otherwise.
        if (EnableContextMenu)
        {
            builder.OpenComponent<Menu>(54);
            builder.AddComponentParameter(55, "Standalone", true);
            builder.AddAttribute(56, "MenuContent", (RenderFragment)(content =>
            {
                content.OpenElement(57, "div");
                content.AddAttribute(58, "class", "button-list");
                content.AddAttribute(59, ScopeAttribute);

                // Copied into a local so the button callbacks act on the conversation shown when
                // the menu rendered.
                var conversation = _contextConversation;
                if (conversation is not null)
                {
                    content.OpenElement(60, "button");
                    content.AddAttribute(61, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(conversation)));
                    content.AddAttribute(62, ScopeAttribute);
                    content.OpenComponent<LucideIcon>(63);
                    content.AddComponentParameter(64, "Name", "message-square");
                    content.AddComponentParameter(65, "Size", 16);
                    content.CloseComponent();
                    content.AddMarkupContent(66, " ");
                    content.AddContent(67, L["Open"].Value);
                    content.CloseElement();

                    content.AddMarkupContent(68, " ");

                    content.OpenElement(69, "button");
                    content.AddAttribute(70, "class", "danger");
                    content.AddAttribute(71, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(conversation)));
                    content.AddAttribute(72, ScopeAttribute);
                    content.OpenComponent<LucideIcon>(73);
                    content.AddComponentParameter(74, "Name", "trash-2");
                    content.AddComponentParameter(75, "Size", 16);
                    content.CloseComponent();
                    content.AddMarkupContent(76, " ");
                    content.AddContent(77, L["Delete chat"].Value);
                    content.CloseElement();
                }

                content.CloseElement();
            }));
            // The captured reference is what OpenContextMenu uses to open the menu at the pointer.
            builder.AddComponentReferenceCapture(78, value => _contextMenu = (Menu)value);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Label is the localized group name, which also serves as the group's render key.
    /// </summary>
    private sealed record Group(string Label, IReadOnlyList<AiConversationSummary> Conversations);
}
