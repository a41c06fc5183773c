/*
 * Edits a language-code-to-text dictionary without changing the Values instance it receives.
 * Adding, updating or removing an entry builds a new dictionary and raises ValuesChanged with it,
 * so the list only changes once the parent passes the new dictionary back. Between renders the
 * component keeps its own input state: the chosen or custom code and the pending text.
 * OnParametersSet moves the selection to the first common language not yet used whenever the
 * current one is missing or taken.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Zalralix.Components.Schemas
{
    /// <summary>
    /// Editor for language-coded translations (Names / LongNames): a dropdown of
    /// common languages, text prefilled from an existing entry of the same
    /// language (e.g. fr → fr-CA), and a full list of everything translated so far.
    /// </summary>
    public partial class TranslationEditor : ComponentBase
    {
        [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

        [Parameter] public string Title { get; set; } = "";
        [Parameter] public string Placeholder { get; set; } = "";
        [Parameter] public Dictionary<string, string> Values { get; set; } = new();
        [Parameter] public EventCallback<Dictionary<string, string>> ValuesChanged { get; set; }

        /// <summary>
        /// A dropdown value that switches to free entry of a code; CanAdd never accepts it as a
        /// real code.
        /// </summary>
        private const string CustomOption = "__custom__";

        private string? _selectedLanguage;
        private string _customCode = "";
        private bool _customMode;
        private string _text = "";

        /// <summary>
        /// Only codes that are not yet in Values are offered, in CommonLanguages order, and the
        /// custom choice is always last.
        /// </summary>
        private IEnumerable<string> LanguageOptions
            => MetricEditUtils.CommonLanguages
                .Select(language => language.Code)
                .Where(code => !Values.ContainsKey(code))
                .Append(CustomOption);

        private string CurrentCode => (_customMode ? _customCode : _selectedLanguage ?? "").Trim();

        /// <summary>
        /// Existing codes are refused, so adding never overwrites an entry; changing an existing
        /// translation goes through UpdateEntry.
        /// </summary>
        private bool CanAdd
            => CurrentCode.Length > 0
               && CurrentCode != CustomOption
               && !string.IsNullOrWhiteSpace(_text)
               && !Values.ContainsKey(CurrentCode);

        protected override void OnParametersSet()
        {
            // After an add clears the selection, this picks the next unused common language. Once
            // every common language is used, the selection stays null.
            if (!_customMode && (_selectedLanguage == null || Values.ContainsKey(_selectedLanguage)))
            {
                _selectedLanguage = LanguageOptions.FirstOrDefault(code => code != CustomOption);
            }
        }

        private string LanguageLabel(string? code)
        {
            // Example: "fr" shows as "fr: French", while an unknown code such as "xx" is shown
            // bare.
            return code switch
            {
                null => L["Select language"],
                CustomOption => L["Other (custom)"],
                _ => LanguageName(code) is { } name ? code + ": " + name : code,
            };
        }

        private static string? LanguageName(string code)
        {
            // For an unknown code FirstOrDefault returns the default tuple, whose Name is null.
            return MetricEditUtils.CommonLanguages.FirstOrDefault(language => language.Code == code).Name;
        }

        /// <summary>A translation of the same language (fr ↔ fr-CA counts), if any.</summary>
        private string? FindVariantText(string code)
        {
            // The part before the first hyphen is compared, so "fr-CA" matches "fr" or "fr-FR".
            // The first match in the dictionary's enumeration order is used, and the default
            // pair's null Value comes back when nothing matches.
            var prefix = code.Split('-')[0];
            return Values.FirstOrDefault(pair => pair.Key.Split('-')[0] == prefix).Value;
        }

        private void OnLanguageSelected(string code)
        {
            // Entering custom mode clears the typed code but keeps any text already entered.
            if (code == CustomOption)
            {
                _customMode = true;
                _customCode = "";
                return;
            }

            _selectedLanguage = code;
            // Prefill happens only into empty text, so nothing the user typed is overwritten.
            if (string.IsNullOrEmpty(_text) && code != null)
            {
                var variant = FindVariantText(code);
                if (variant != null)
                {
                    _text = variant;
                }
            }
        }

        private void OnCustomCodeInput(ChangeEventArgs args)
        {
            _customCode = args.Value?.ToString() ?? "";
            // Waits for a hyphen so that only a regional code triggers the prefill: "pt-BR" looks
            // for any "pt" entry.
            if (string.IsNullOrEmpty(_text) && _customCode.Contains('-'))
            {
                var variant = FindVariantText(_customCode.Trim());
                if (variant != null)
                {
                    _text = variant;
                }
            }
        }

        private async Task OnTextKeyDown(KeyboardEventArgs args)
        {
            if (args.Key == "Enter" && CanAdd)
            {
                await AddEntry();
            }
        }

        private async Task AddEntry()
        {
            if (!CanAdd)
            {
                return;
            }

            // The new text is trimmed; the code comes from CurrentCode, which is trimmed already.
            var updated = new Dictionary<string, string>(Values) { [CurrentCode] = _text.Trim() };
            _text = "";
            _customMode = false;
            _customCode = "";
            _selectedLanguage = null;

            // The prefill below finds a language only if _selectedLanguage was set again during
            // this await, which OnParametersSet does when new parameters arrive.
            await ValuesChanged.InvokeAsync(updated);

            // Pre-fill the next variant (en → en-AU, en-CA, en-GB).
            if (_selectedLanguage is { } code && FindVariantText(code) is { } variant)
            {
                _text = variant;
            }
        }

        private async Task UpdateEntry(string code, string? text)
        {
            // Overwrites an existing code; null text is stored as "" rather than removing the
            // entry.
            var updated = new Dictionary<string, string>(Values) { [code] = text ?? "" };
            await ValuesChanged.InvokeAsync(updated);
        }

        private async Task RemoveEntry(string code)
        {
            // Removing a code that is absent leaves the copy unchanged, but ValuesChanged is still
            // raised.
            var updated = new Dictionary<string, string>(Values);
            updated.Remove(code);
            await ValuesChanged.InvokeAsync(updated);
        }
    }
}
