/*
 * Renders a segmented Absolute/Relative control and keeps it in sync with
 * DataTableService.UseRelativeValues in both directions. The property setter writes a user's
 * choice to the service. The service's change event pulls the value back into the field and
 * re-renders. The component subscribes in OnInitialized and unsubscribes in Dispose.
 */
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.ComparisonOptions
{

    public class ComparisonOptions : ComponentBase, IDisposable
    {
        private const string CssScope = "b-a80r7q7jfh";

        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        [Inject]
        private IDataTableService DataTableService { get; set; }
        /// <summary>
        /// These strings serve as both the labels and the values, and only "Relative" maps to
        /// UseRelativeValues being true.
        /// </summary>
        private string[] ValueViewOptions { get; set; } = ["Absolute", "Relative"];
        private string _selectedValueViewOption = "Absolute";
        public string SelectedValueViewOption
        {
            get => _selectedValueViewOption;
            set
            {
                // Re-selecting the current option returns before the service is touched.
                if (_selectedValueViewOption == value)
                {
                    return;
                }

                _selectedValueViewOption = value;
                // Writes the service flag. If the service then raises its change event, the
                // handler sets only the backing field, so no further write happens.
                DataTableService.UseRelativeValues = _selectedValueViewOption == "Relative";
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "h4");
            builder.AddAttribute(1, CssScope);
            builder.AddContent(2, L["View Options"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(3, "\n");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, L["Show values as"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n");
            builder.OpenComponent<SegmentedControl<string>>(8);
            builder.AddComponentParameter(9, "Items", (IEnumerable<string>)ValueViewOptions);
            builder.AddComponentParameter(10, "Value", SelectedValueViewOption);
            // A null value from the control falls back to Absolute.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(value => SelectedValueViewOption = value ?? "Absolute")));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            DataTableService.OnUseRelativeValuesChanged += HandleUseRelativeValuesChanged;
            UpdateSelectedOption();
        }

        /// <summary>
        /// The change comes from the service rather than a UI event on this component, so
        /// StateHasChanged is called to show it.
        /// </summary>
        private void HandleUseRelativeValuesChanged()
        {
            UpdateSelectedOption();
            StateHasChanged();
        }

        private void UpdateSelectedOption()
        {
            _selectedValueViewOption = DataTableService.UseRelativeValues ? "Relative" : "Absolute";
        }

        /// <summary>
        /// Unsubscribes so the service stops holding this component and no longer calls
        /// StateHasChanged on it after disposal.
        /// </summary>
        public void Dispose()
        {
            DataTableService.OnUseRelativeValuesChanged -= HandleUseRelativeValuesChanged;
        }
    }
}
