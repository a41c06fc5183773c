/*
 * Wraps AiHistoryList in an icon-button dropdown that stays open while the user clicks inside the
 * list, for example to delete a single chat. The list's OnLeave is wired to Close, so opening a
 * chat or starting delete-all shuts the dropdown. The Menu reference is captured during rendering,
 * and Close does nothing until that capture has happened.
 */
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Ai.Chat;

namespace Zalralix.Components.Ai;

/// <summary>
/// Earlier chats as a standalone dropdown.
/// </summary>
public class AiHistoryMenu : ComponentBase
{
    private const string ScopeAttribute = "b-4ydt8gh6fi";

    private Menu? _menu;

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>The current chat, so the list highlights it and can start a new one.</summary>
    [Parameter, EditorRequired] public required AiChatSession Session { get; set; }

    private async Task Close()
    {
        if (_menu is not null)
            await _menu.Close();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Menu>(0);
        builder.AddComponentParameter(1, "IconButton", true);
        // Stops clicks inside the list, such as per-chat delete, from closing the dropdown; it is
        // closed explicitly through OnLeave instead.
        builder.AddComponentParameter(2, "CloseOnClick", false);
        builder.AddComponentParameter(3, "ButtonClass", "small");
        builder.AddComponentParameter(4, "ButtonLabel", L["Chat history"].Value);
        builder.AddAttribute(5, "MenuButton", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(6);
            button.AddComponentParameter(7, "Name", "history");
            button.AddComponentParameter(8, "Size", 16);
            button.CloseComponent();
        }));
        builder.AddAttribute(9, "MenuContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "ai-history-menu");
            content.AddAttribute(12, ScopeAttribute);
            content.OpenComponent<AiHistoryList>(13);
            content.AddComponentParameter(14, "Session", Session);
            // Close is awaited by AiHistoryList before it opens a chat or shows the delete-all
            // confirmation.
            content.AddComponentParameter(15, "OnLeave", EventCallback.Factory.Create(this, Close));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(16, value => _menu = (Menu)value);
        builder.CloseComponent();
    }
}
