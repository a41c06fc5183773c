/*
 * Shows the rights of one MCP key as a Read on/off switch plus one row per changing capability,
 * each offering three permission levels. The component never assigns Rights. Every change becomes
 * a new value that Change hands to RightsChanged, and Change drops values equal to the current
 * one. Raising Delete or Code first passes through a confirmation dialog. When that dialog is
 * refused, _render is raised so the row keys change and the controls are built anew from the
 * unchanged Rights. The parent must pass the reported value back as Rights, otherwise the display
 * keeps the old value.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Services.Intents;

namespace Zalralix.Components.Mcp;

/// <summary>
/// The rights of one MCP key: a switch to read, and a permission per changing capability — off,
/// ask or without asking. It edits the value it is given and reports every change to the parent.
/// </summary>
public class McpKeyRightsEditor : ComponentBase
{
    /// <summary>The order the changing capabilities are shown in.</summary>
    private static readonly IntentRight[] ChangingRights =
    [
        IntentRight.Write,
        IntentRight.Delete,
        IntentRight.SwitchDatabase,
        IntentRight.Code,
        IntentRight.Overwrite,
    ];

    /// <summary>The order the permission levels are shown in, least permissive first.</summary>
    private static readonly IntentPermission[] Permissions =
    [
        IntentPermission.Off,
        IntentPermission.Ask,
        IntentPermission.WithoutAsking,
    ];

    /// <summary>Part of the segmented controls' keys; raising it renders them again.</summary>
    private int _render;

    /// <summary>
    /// The rights shown and edited. The component never changes it itself; every change is
    /// reported through <see cref="RightsChanged"/>.
    /// </summary>
    [Parameter]
    public IntentCallerRights Rights { get; set; } = IntentCallerRights.Default;

    [Parameter]
    public EventCallback<IntentCallerRights> RightsChanged { get; set; }

    /// <summary>The name of the key the rights belong to, for the confirmations.</summary>
    [Parameter]
    public string? KeyName { get; set; }

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject]
    private IAlertService Alerts { get; set; } = null!;

    [Inject]
    private IRecycleBinService RecycleBin { get; set; } = null!;

    /// <summary>
    /// The Read row uses sequence numbers 3 to 25. Every pass of the loop reuses 26 to 42, so each
    /// capability row is told apart only by the key set on its control.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mcp-rights");
        builder.AddAttribute(2, "b-llmsg2zf09");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mcp-right");
        builder.AddAttribute(5, "title", L["Reads measurements, tables, devices and windows, and shows views."]);
        builder.AddAttribute(6, "b-llmsg2zf09");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mcp-right-label");
        builder.AddAttribute(9, "b-llmsg2zf09");
        builder.AddContent(10, L["Read"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenComponent<SegmentedControl<bool>>(12);
        // The switch always shows the parent's Read value. A click only reaches SetRead and
        // changes nothing here directly.
        builder.AddComponentParameter(13, "Value", Rights.Read);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetRead));
        builder.AddComponentParameter(15, "AriaLabel", L["Read"].Value);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<SegmentedItem<bool>>(17);
            items.AddComponentParameter(18, "Value", false);
            items.AddAttribute(19, "ChildContent", (RenderFragment)(item => item.AddContent(20, L["Off"])));
            items.CloseComponent();
            items.AddMarkupContent(21, "\n            ");
            items.OpenComponent<SegmentedItem<bool>>(22);
            items.AddComponentParameter(23, "Value", true);
            items.AddAttribute(24, "ChildContent", (RenderFragment)(item => item.AddContent(25, L["On"])));
            items.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Rows follow the fixed order of ChangingRights, not the enum's order.
        foreach (var right in ChangingRights)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "mcp-right");
            builder.AddAttribute(28, "title", Hint(right));
            builder.AddAttribute(29, "b-llmsg2zf09");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "mcp-right-label");
            builder.AddAttribute(32, "b-llmsg2zf09");
            builder.AddContent(33, Label(right));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n            ");
            builder.OpenComponent<SegmentedControl<IntentPermission>>(35);
            // The levels are passed explicitly, so every row offers the same three choices in the
            // same order.
            builder.AddComponentParameter(36, "Items", (IEnumerable<IntentPermission>)Permissions);
            builder.AddComponentParameter(37, "Value", Rights.For(right));
            builder.AddComponentParameter(38, "ValueChanged",
                EventCallback.Factory.Create<IntentPermission>(this, permission => Set(right, permission)));
            builder.AddComponentParameter(39, "ItemClass",
                (Func<IntentPermission, string?>)(permission => ItemClass(right, permission)));
            builder.AddComponentParameter(40, "AriaLabel", Label(right));
            builder.AddAttribute(41, "ItemTemplate", (RenderFragment<IntentPermission>)(permission =>
                content => content.AddContent(42, PermissionLabel(permission))));
            // The key joins the right and the render counter, e.g. "Delete-0", which becomes
            // "Delete-1" after a refusal. Every row's key changes together, so Blazor throws away
            // the old controls and any value they held, and builds new ones showing Rights.
            builder.SetKey($"{right}-{_render}");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reports a new permission to the parent. Raising the permission for deleting or for code is
    /// confirmed first; when that is refused, the controls are rendered again so they show the
    /// old value.
    /// </summary>
    private async Task Set(IntentRight right, IntentPermission permission)
    {
        // A confirmation appears only when the new permission is greater than the current one by
        // the enum's order. An equal or smaller permission goes straight to Change.
        if (right == IntentRight.Delete
            && permission > Rights.Delete
            && !await ConfirmDelete(permission))
        {
            // Nothing is reported here. Because the callback was created for this component,
            // Blazor renders it after the handler returns, and the new key takes effect then.
            _render++;
            return;
        }

        // Same check as for deleting, but for code and its own confirmation dialog.
        if (right == IntentRight.Code
            && permission > Rights.Code
            && !await ConfirmCode(permission))
        {
            _render++;
            return;
        }

        // Reached by all other rights, by lowered or unchanged levels, and by raises the user
        // confirmed.
        await Change(Rights.With(right, permission));
    }

    /// <summary>
    /// Reading is switched without any confirmation. The with expression copies Rights and changes
    /// only Read.
    /// </summary>
    private Task SetRead(bool read) => Change(Rights with { Read = read });

    private Task Change(IntentCallerRights rights)
    {
        // Picking the level that is already shown gives an equal value, so the parent is not
        // called at all.
        if (rights == Rights) return Task.CompletedTask;

        // The component's display catches up only when the parent passes the new value back in as
        // Rights.
        return RightsChanged.InvokeAsync(rights);
    }

    /// <summary>Asks before a program may move tables into the recycle bin.</summary>
    private Task<bool> ConfirmDelete(IntentPermission permission)
    {
        // A null, empty or blank key name falls back to the generic phrase. Otherwise the trimmed
        // name is placed in „ “ quotes, e.g. " Lab bot " becomes „Lab bot“.
        string subject = string.IsNullOrWhiteSpace(KeyName)
            ? L["The program with this key"]
            : "„" + KeyName.Trim() + "“";

        // Deleting without asking gets the stronger dialog. Cancel is the default button and the
        // confirm button waits for the shared delay.
        if (permission == IntentPermission.WithoutAsking)
        {
            return Alerts.ShowConfirm(
                L["Allow deleting without asking?"],
                L["{0} may then move tables with all their measurements into the recycle bin without asking you first. They can be restored there for {1} days; after that they are deleted for good. A program that misunderstands its task can empty a whole database this way. Only allow this for a program you trust like yourself.", subject, RecycleBin.RetentionDays],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Delete without asking"],
                    CancelButton = L["Cancel"],
                    Style = AlertStyle.Warning,
                    CancelIsDefault = true,
                    ConfirmDelay = AlertIntentConfirmation.ConfirmDelay
                });
        }

        // Raising deleting to Ask shows a plain warning, with no default on cancel and no delay,
        // since each delete is still confirmed later.
        return Alerts.ShowConfirm(
            L["Allow deleting?"],
            L["{0} may then move tables with all their measurements into the recycle bin; Zalralix asks you before each delete. They can be restored there for {1} days; after that they are deleted for good. Only allow this for a program you trust.", subject, RecycleBin.RetentionDays],
            new AlertConfirmOptions
            {
                ConfirmButton = L["Allow deleting"],
                CancelButton = L["Cancel"],
                Style = AlertStyle.Warning
            });
    }

    /// <summary>Asks before a program may write code that runs on this computer.</summary>
    private Task<bool> ConfirmCode(IntentPermission permission)
    {
        string subject = string.IsNullOrWhiteSpace(KeyName)
            ? L["The program with this key"]
            : "„" + KeyName.Trim() + "“";

        // Both code levels share the same message, a default on cancel and the same delay. Only
        // the title and the confirm button text depend on the level.
        return Alerts.ShowConfirm(
            permission == IntentPermission.WithoutAsking
                ? L["Allow code without asking?"]
                : L["Allow code?"],
            L["{0} may then write Image Lab steps in C# and save recipes with scripts. Code runs with your rights on this computer, without a sandbox. Steps written this way run only after you allowed their code in the Image Lab or the start window; a script in a recipe runs whenever the recipe is used. Only allow this for a program you trust like yourself.", subject],
            new AlertConfirmOptions
            {
                ConfirmButton = permission == IntentPermission.WithoutAsking
                    ? L["Allow code without asking"]
                    : L["Allow code"],
                CancelButton = L["Cancel"],
                Style = AlertStyle.Warning,
                CancelIsDefault = true,
                ConfirmDelay = AlertIntentConfirmation.ConfirmDelay
            });
    }

    /// <summary>
    /// The default arm labels SwitchDatabase, and also any value not listed above.
    /// </summary>
    private string Label(IntentRight right) => right switch
    {
        IntentRight.Write => L["Write"],
        IntentRight.Delete => L["Delete"],
        IntentRight.Code => L["Code"],
        IntentRight.Overwrite => L["Overwrite files"],
        _ => L["Switch database"],
    };

    /// <summary>
    /// As in Label, the default arm covers SwitchDatabase and any unlisted right.
    /// </summary>
    private string Hint(IntentRight right) => right switch
    {
        IntentRight.Write => L["Actions that change something: import, connect, measure, calibrate, set fields, rename, export, close windows, workflows."],
        IntentRight.Delete => L["Moves tables with all their measurements into the recycle bin; nothing is deleted for good at once."],
        IntentRight.Code => L["Writes Image Lab steps in C# and saves recipes with scripts. Steps run only once their code is allowed."],
        IntentRight.Overwrite => L["Exports may replace a file that exists already; off refuses such an export."],
        _ => L["Closes every window and opens another database."],
    };

    /// <summary>
    /// Any level other than Off or Ask is shown as Without asking.
    /// </summary>
    private string PermissionLabel(IntentPermission permission) => permission switch
    {
        IntentPermission.Off => L["Off"],
        IntentPermission.Ask => L["Ask"],
        _ => L["Without asking"],
    };

    /// <summary>
    /// The class of an item: /Without asking/ for deleting and for code is marked /negative/; all
    /// other items keep the plain tone.
    /// </summary>
    private static string? ItemClass(IntentRight right, IntentPermission permission) =>
        right is IntentRight.Delete or IntentRight.Code &&
        permission == IntentPermission.WithoutAsking
            ? "negative"
            : null;
}
