/*
 * Renders one row per visible setting an extension declares. The control depends on the setting's
 * kind: an option menu, a row of toggle chips, a number input or an on/off toggle. Every control
 * reads its current value from Configuration and sends edits through Set. Set builds the next
 * configuration with the setting's With, keeps it locally and raises ConfigurationChanged with its
 * JSON only when that JSON differs. Number input goes through SetNumber first, which rejects
 * unparsable text and clamps to the declared range. When it does either, it records a note and
 * bumps a per-setting counter that forces the input to be rebuilt.
 */
using Zalralix.Services.Analysis;
using CorUI.Controls;
using Zalralix.Analysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalralix.Components.Analysis;

/// <summary>
/// The settings an extension declared, as one little form of controls.
///
/// A number is taken once it has been committed, not per keystroke.
/// </summary>
public class ExtensionSettingsForm : ComponentBase
{
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>The extension whose declared settings these are.</summary>
    [Parameter, EditorRequired] public IAnalysisExtension Extension { get; set; } = null!;

    /// <summary>The configuration to show and change.</summary>
    [Parameter, EditorRequired] public ExtensionConfiguration Configuration { get; set; } = ExtensionConfiguration.Empty;

    /// <summary>Raised with the new configuration after every accepted change.</summary>
    [Parameter] public EventCallback<string> ConfigurationChanged { get; set; }

    /// <summary>
    /// The message shown under a number input, keyed by setting key. It is cleared at the start of
    /// each SetNumber, so it only describes the latest commit.
    /// </summary>
    private readonly Dictionary<string, string> _notes = new();
    /// <summary>
    /// Counts, per setting key, how often a number entry was rejected or clamped. The count is part
    /// of the input's render key, so each change makes the renderer drop and recreate the input.
    /// That replaces whatever text the user typed with the stored value, even when the stored value
    /// itself did not change and so would produce no attribute diff.
    /// </summary>
    private readonly Dictionary<string, int> _corrections = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "extension-settings");

        // Settings whose visibility condition is unmet render nothing; see IsVisible.
        foreach (var setting in Extension.Settings.Where(IsVisible))
        {
            var value = setting.Value(Configuration);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "setting");
            // Keying each row by setting key lets rows keep their identity when other settings
            // appear or disappear through visibility conditions.
            builder.SetKey(setting.Key);

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "setting-name");
            // With no descriptions the title is null, and Blazor omits a null-valued attribute
            // from the element.
            builder.AddAttribute(6, "title", setting.Descriptions == null ? null : ExtensionTexts.Localize(setting.Descriptions, ""));
            builder.AddContent(7, ExtensionTexts.Localize(setting.Names, setting.Key));
            builder.CloseElement();

            switch (setting.Kind)
            {
                case ExtensionSettingKind.Choice:
                    builder.OpenComponent<OptionMenu<ExtensionSettingOption>>(8);
                    builder.AddComponentParameter(9, "Items", (IEnumerable<ExtensionSettingOption>)setting.Choices);
                    // The stored value is a JSON string; the menu gets the option with exactly
                    // that value, or null when none matches.
                    builder.AddComponentParameter(10, "Value",
                        setting.Choices.FirstOrDefault(option => option.Value == value.GetValue<string>()));
                    builder.AddComponentParameter(11, "ValueChanged",
                        EventCallback.Factory.Create<ExtensionSettingOption>(this,
                            option => Set(setting, JsonValue.Create(option?.Value))));
                    builder.AddComponentParameter(12, "ItemTemplate",
                        (RenderFragment<ExtensionSettingOption>)(context => item =>
                            item.AddContent(13, ExtensionTexts.Localize(context.Names, context.Value))));
                    builder.AddComponentParameter(14, "SelectedTemplate",
                        (RenderFragment<ExtensionSettingOption>)(context => item =>
                            item.AddContent(15, ExtensionTexts.Localize(context.Names, context.Value))));
                    builder.CloseComponent();
                    break;

                case ExtensionSettingKind.MultiChoice:
                    var chosen = Chosen(value);
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "chips");
                    foreach (var option in setting.Choices)
                    {
                        var on = chosen.Contains(option.Value);
                        // The only chosen chip is disabled, so a click can never produce an empty
                        // selection.
                        var last = on && chosen.Count == 1;
                        builder.OpenElement(18, "button");
                        builder.AddAttribute(19, "type", "button");
                        builder.AddAttribute(20, "class", "chip " + (on ? "on" : null));
                        builder.AddAttribute(21, "aria-pressed", on);
                        builder.AddAttribute(22, "disabled", last);
                        builder.AddAttribute(23, "title", last ? L["At least one stays chosen"].Value : null);
                        builder.AddAttribute(24, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(setting, chosen, option.Value)));
                        builder.AddContent(25, ExtensionTexts.Localize(option.Names, option.Value));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case ExtensionSettingKind.Number:
                    builder.OpenElement(26, "input");
                    builder.AddAttribute(27, "type", "number");
                    // A number input's value must use a dot decimal separator, hence the invariant
                    // culture; a missing value shows as 0.
                    builder.AddAttribute(28, "value", NumberText(value));
                    builder.AddAttribute(29, "min", setting.Minimum);
                    builder.AddAttribute(30, "max", setting.Maximum);
                    builder.AddAttribute(31, "step", "1");
                    builder.AddAttribute(32, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNumber(setting, e.Value?.ToString())));
                    // Keys the input itself, not the row, as setting key plus correction count;
                    // for example, limit:2 after two corrections. See _corrections.
                    builder.SetKey($"{setting.Key}:{_corrections.GetValueOrDefault(setting.Key)}");
                    builder.CloseElement();

                    // Only number rows carry notes; the status role lets screen readers announce
                    // the message.
                    var note = _notes.GetValueOrDefault(setting.Key);
                    if (note != null)
                    {
                        builder.OpenElement(33, "span");
                        builder.AddAttribute(34, "class", "setting-note");
                        builder.AddAttribute(35, "role", "status");
                        builder.AddContent(36, note);
                        builder.CloseElement();
                    }
                    break;

                default:
                    builder.OpenComponent<CorUI.Controls.Toggle>(37);
                    // Any kind not handled above is treated as a boolean.
                    builder.AddComponentParameter(38, "Checked", value.GetValue<bool>());
                    builder.AddComponentParameter(39, "AriaLabel", ExtensionTexts.Localize(setting.Names, setting.Key));
                    builder.AddComponentParameter(40, "CheckedChanged",
                        EventCallback.Factory.Create<bool>(this, on => Set(setting, JsonValue.Create(on))));
                    builder.CloseComponent();
                    break;
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The settings shown: all but those gated on an unchosen choice.</summary>
    private bool IsVisible(ExtensionSetting setting)
    {
        // Visible, when set, names another setting and the value it must hold for this one to
        // show.
        var condition = setting.Visible;
        if (condition == null) return true;

        // A condition naming an unknown setting leaves this one visible.
        var other = Extension.Settings.FirstOrDefault(other => other.Key == condition.Value.Setting);
        // The other value's JSON text is compared without its quotes and ignoring case. So a
        // stored string "Fast" matches fast, and a boolean matches true or false.
        return other == null || other.Value(Configuration).ToJsonString().Trim('"')
                                    .Equals(condition.Value.Item2, StringComparison.OrdinalIgnoreCase);
    }

    private static HashSet<string> Chosen(JsonNode value)
    {
        // Each array element is read as a string; the ordinal set makes chip lookups case
        // sensitive.
        return value.AsArray().Select(item => item!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
    }

    private static string NumberText(JsonNode value)
    {
        return (ExtensionSetting.AsNumber(value) ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private Task Toggle(ExtensionSetting setting, HashSet<string> chosen, string option)
    {
        // Walks the declared choices in order and flips only the clicked one. The result follows
        // declaration order and drops stored values that are not declared choices. With choices a,
        // b, c and chosen {a, c}, clicking b gives [a, b, c] and clicking a gives [c].
        var next = setting.Choices.Select(choice => choice.Value)
                          .Where(choice => choice == option ? !chosen.Contains(choice) : chosen.Contains(choice))
                          .ToList();
        return Set(setting, new JsonArray(next.Select(choice => (JsonNode?)JsonValue.Create(choice)).ToArray()));
    }

    private Task SetNumber(ExtensionSetting setting, string? text)
    {
        _notes.Remove(setting.Key);

        // Invariant parsing matches the dot-separated text a number input submits. Parsed
        // infinities and NaN get the same note as unparsable text.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var number)
            || !double.IsFinite(number))
        {
            _notes[setting.Key] = L["Not a number; the value stays as it was."];
            // Bumping the counter rebuilds the input, so the rejected text is replaced by the
            // stored value; Set is not called.
            _corrections[setting.Key] = (_corrections.TryGetValue(setting.Key, out var count) ? count : 0) + 1;
            return Task.CompletedTask;
        }

        // A missing bound falls back to the double extreme, so only declared bounds limit the
        // value. With Minimum 1 and Maximum 10, 25 becomes 10 and -3 becomes 1.
        var clamped = Math.Clamp(number, setting.Minimum ?? double.MinValue, setting.Maximum ?? double.MaxValue);
        if (clamped != number)
        {
            _corrections[setting.Key] = (_corrections.TryGetValue(setting.Key, out var count) ? count : 0) + 1;
            // The bounds are shown in the current culture, and a missing bound appears as an
            // infinity. For example: Allowed from 1 to 10; set to 10.
            _notes[setting.Key] = L["Allowed from {0} to {1}; set to {2}.",
                                   (setting.Minimum ?? double.NegativeInfinity).ToString(System.Globalization.CultureInfo.CurrentCulture),
                                   (setting.Maximum ?? double.PositiveInfinity).ToString(System.Globalization.CultureInfo.CurrentCulture),
                                   clamped.ToString(System.Globalization.CultureInfo.CurrentCulture)].Value;
        }
        // Reached for both in-range and clamped values; an unchanged result is filtered out in
        // Set.
        return Set(setting, JsonValue.Create(clamped));
    }

    private async Task Set(ExtensionSetting setting, JsonNode? value)
    {
        if (value == null) return;

        // Comparing the JSON text of the old and new configuration suppresses the callback when an
        // edit changes nothing, such as re-selecting the current option.
        var next = setting.With(Configuration, value);
        if (next.Json == Configuration.Json) return;

        // Kept locally so the next render shows the new value before the parent passes the
        // configuration back.
        Configuration = next;
        await ConfigurationChanged.InvokeAsync(next.Json);
    }
}
