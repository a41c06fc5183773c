/*
 * Code-behind for a 620 by 820 window that hosts the assistant chat under a localized title and a
 * session key that defaults to "assistant".
 */
using System.Threading.Tasks;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Ai;

namespace Zalralix.Pages;

public partial class AiChatWindow: ZalralixWindow
{
    private AiChat? _chat;

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    public override int Width { get; set; } = 620;
    public override int Height { get; set; } = 820;

    [Parameter] public string SessionKey { get; set; } = "assistant";

    protected override void OnInitialized() => Title = L["AI Assistant"];

    /// <summary>
    /// While _chat is null this returns an already completed task and does nothing.
    /// </summary>
    private Task NewChat() => _chat?.NewChat() ?? Task.CompletedTask;
}
