using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using System.Globalization;

namespace Zalralix.Components.ElementsHub
{
    /// <summary>
    /// Lets the user enter the width and height of a texture view's crop.
    /// </summary>
    public partial class TextureCropDialog : CorDialog
    {
        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        /// <summary>
        /// The profile's name, shown in the dialog's text.
        /// </summary>
        [Parameter]
        public string ProfileTitle { get; set; } = string.Empty;

        /// <summary>
        /// The crop the dialog starts with.
        /// </summary>
        [Parameter]
        public TextureCrop Initial { get; set; } = TextureCrop.Default;

        /// <summary>
        /// Whether the dialog precedes a measurement.
        /// </summary>
        [Parameter]
        public bool Measures { get; set; }

        /// <summary>
        /// Receives the crop.
        /// </summary>
        [Parameter]
        public Action<TextureCrop> Confirmed { get; set; }

        public override int Width { get; set; } = 440;
        public override int Height { get; set; } = 360;

        private string _width;
        private string _height;

        /// <summary>
        /// Asks for a texture crop.
        /// </summary>
        /// <returns>null when the user dismisses the dialog.</returns>
        public static async Task<TextureCrop?> Ask(string serialNumber, string profileTitle,
            TextureCrop initial, bool measures, string title)
        {
            // Stays null unless Confirmed runs, so dismissing the dialog without confirming
            // returns null.
            TextureCrop? confirmed = null;
            // The first await opens the dialog; the second waits until it closes, after any
            // Confirmed call.
            await (await Open<TextureCropDialog>(dialog =>
            {
                dialog.Title = title + " – " + serialNumber;
                dialog.ProfileTitle = profileTitle;
                dialog.Initial = initial;
                dialog.Measures = measures;
                dialog.Confirmed = crop => confirmed = crop;
            })).Closed;

            return confirmed;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Fills both fields from the starting crop, so the dialog opens with its values
            // already entered.
            Choose(Initial);
        }

        private TextureCrop? Entered
        {
            get
            {
                // Null while either field holds text that doesn't parse, which keeps Confirm and
                // the preset highlight off.
                if (Number(_width) is not double width || Number(_height) is not double height)
                    return null;

                return new TextureCrop(width, height);
            }
        }

        /// <summary>
        /// A preset is highlighted only when both typed values parse to exactly its width and
        /// height.
        /// </summary>
        private bool IsCurrent(TextureCrop preset) => Entered == preset;

        private void Choose(TextureCrop crop)
        {
            // Invariant culture so the text parses back through Number regardless of the user's
            // locale.
            _width  = crop.Width.ToString(CultureInfo.InvariantCulture);
            _height = crop.Height.ToString(CultureInfo.InvariantCulture);
        }

        private async Task Confirm()
        {
            // Repeats the check behind the disabled button, so an invalid or unparsable crop never
            // reaches Confirmed.
            if (Entered is not TextureCrop crop || !crop.IsValid)
                return;

            Confirmed?.Invoke(crop);
            await Close();
        }

        private Task Cancel() => Close();

        /// <summary>
        /// Accepts a leading sign, a decimal point and an exponent, always with '.' as separator;
        /// empty or null text gives null.
        /// </summary>
        private static double? Number(string text)
            => double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
