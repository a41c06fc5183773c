/*
 * A Blazor window that shows category definitions and their instances from the category service,
 * and lets the user add, rename, recolor, re-icon, archive and delete them. Load fetches both
 * lists again and re-renders. It runs on initialization, after creations and deletions, and
 * whenever the service raises its change event, which is subscribed in OnInitializedAsync and
 * removed in Dispose. Edits to existing items change the object in memory first and then persist
 * it, and some of those paths restore the old value and show an error alert if the update throws.
 * Which row is expanded or being renamed is kept in id fields, and a flag delays focusing the
 * rename input until after the next render.
 */
namespace Zalralix.Pages
{
    using CorUI;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.Localization;
    using Zalralix.Components;
    using Zalralix.Components.Categories;
    using Zalralix.Services;
    using Jalsavo.DataVault.Entities.Business.Categories;
    using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using CorUI.Services.Alert;
    using InfiniLore.Lucide;
    using CorUI.Controls;

    /// <summary>
    /// Manages the category system: creating categories and numeric scales, icons, colors and
    /// instances. User-created categories are editable; system categories are fixed
    /// </summary>
    public partial class CategoryManager : ZalralixWindow, IDisposable
    {
        /// <summary>
        /// A small palette of system-ish colors offered when editing a category or instance
        /// </summary>
        public static readonly string[] Palette =
        {
            "#ff3b30", "#ff9500", "#ffcc00", "#34c759", "#007aff", "#af52de", "#8e8e93"
        };

        [Inject]
        private ICategoryService CategoryService { get; set; } = default!;

        [Inject]
        private IAlertService AlertService { get; set; } = default!;
      
        [Inject]
        private IStringLocalizer<Global> L { get; set; } = default!;

        public override int Width { get; set; } = 760;
        
        public override int Height { get; set; } = 700;

        /// <summary>
        /// Both lists are replaced as a whole by Load; the filtering properties below recompute
        /// from them on every access.
        /// </summary>
        private List<CategoryDefinition> _categories = new();
        private List<CategoryInstance> _instances = new();
        /// <summary>
        /// Identifier of the one expanded category, or null when none is expanded, so at most one
        /// category is open at a time.
        /// </summary>
        private string? _expandedId;
        /// <summary>
        /// Identifiers of the category or instance now in rename mode; the Rename methods clear
        /// them first, so the editor closes even when the entered name is blank or unchanged.
        /// </summary>
        private string? _editingCategoryId;
        private string? _editingInstanceId;
        private ElementReference _renameInput;
        /// <summary>
        /// Set when a rename starts and consumed in OnAfterRenderAsync, because the input element
        /// only exists after the render that shows it.
        /// </summary>
        private bool _focusRenameInput;
        /// <summary>
        /// The handler is kept in a field so Dispose can remove the same delegate instance;
        /// removing a newly built lambda would not match it.
        /// </summary>
        private Action? _onCategoriesChanged;

        protected override async Task OnInitializedAsync()
        {
            Title = L["Categories"];

            // InvokeAsync runs Load on the component's dispatcher, since the service event may be
            // raised outside the render context; the returned task is not awaited.
            _onCategoriesChanged = () => InvokeAsync(Load);
            CategoryService.OnCategoriesChanged += _onCategoriesChanged;

            await Load();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_focusRenameInput)
            {
                // The flag is cleared before awaiting, so a render that happens during the focus
                // call does not focus again.
                _focusRenameInput = false;
                await _renameInput.FocusAsync();
            }
        }

        private async Task Load()
        {
            _categories = await CategoryService.GetCategories();
            _instances = await CategoryService.GetInstances();

            // An explicit render is needed because Load is also called from the service event,
            // outside the component lifecycle.
            StateHasChanged();
        }

        private List<CategoryDefinition> StandardCategories => _categories.Where(category => category.Kind == CategoryKind.Standard).ToList();

        /// <summary>
        /// Any kind other than Standard lands here, so a new kind would be listed with these.
        /// </summary>
        private List<CategoryDefinition> AiCategories => _categories.Where(category => category.Kind != CategoryKind.Standard).ToList();

        private List<CategoryInstance> InstancesOf(CategoryDefinition category) => _instances.Where(instance => instance.CategoryId == category.Identifier).ToList();

        private string DisplayName(CategoryDefinition category)
        {
            // System categories show a localized name looked up by key, while user categories show
            // their stored name as typed.
            return category.IsSystem ? L[SystemNameKey(category.Identifier)].Value : category.Name;
        }

        /// <summary>
        /// Resource key for a system category name
        /// </summary>
        public static string SystemNameKey(string categoryId)
        {
            // Unknown ids fall through and are used as the key themselves, for example
            // "ai_dataset" becomes "AiDataset" but "foo" stays "foo".
            return categoryId switch
            {
                "project" => "Project",
                "batch" => "Batch",
                "material" => "Material",
                "customer" => "Customer",
                "ai_dataset" => "AiDataset",
                _ => categoryId
            };
        }

        private void ToggleExpanded(string categoryId)
        {
            // Clicking the open category collapses it, and clicking another one switches the
            // expansion to it.
            _expandedId = _expandedId == categoryId ? null : categoryId;
        }

        /// <summary>
        /// Create a new standard category
        /// </summary>
        private async Task AddCategory()
        {
            var name = await AlertService.ShowInput(L["Add category"], L["Category name"],
                new AlertInputOptions { ConfirmButton = L["Create"], CancelButton = L["Cancel"] });

            // A cancelled or whitespace-only input creates nothing.
            if (string.IsNullOrWhiteSpace(name))
                return;

            // New standard categories start with the "tag" icon and the last palette entry, and
            // the new category is expanded after reloading.
            var created = await CategoryService.CreateCategory(name, "tag", Palette[6], CategoryKind.Standard);
            _expandedId = created.Identifier;
            await Load();
        }

        private async Task AddClassificationLabel()
        {
            // The dialog reports its result through this completion source; awaiting its task
            // waits until the dialog sets it, and null means nothing was created.
            var completion = new TaskCompletionSource<CategoryDefinition?>();

            await CorDialog.Open<CreateClassificationLabelDialog>(dialog => dialog.Completion = completion);

            var created = await completion.Task;

            if (created != null)
            {
                _expandedId = created.Identifier;
                await Load();
            }
        }

        private async Task SetNumeric(CategoryDefinition category, bool isNumeric)
        {
            var previous = category.IsNumeric;
            // The flag is changed before saving so the UI reflects it at once, and it is restored
            // below if the service rejects the change.
            category.IsNumeric = isNumeric;

            try
            {
                await CategoryService.UpdateCategory(category);
            }
            catch (Exception e)
            {
                category.IsNumeric = previous;
                await AlertService.ShowError(L["Not possible"], UserMessages.For(e, L));
            }
        }

        private void StartCategoryRename(CategoryDefinition category)
        {
            // System categories cannot be renamed, so the rename gesture toggles expansion
            // instead.
            if (category.IsSystem)
            {
                ToggleExpanded(category.Identifier);
                return;
            }

            _editingCategoryId = category.Identifier;
            _focusRenameInput = true;
        }

        private async Task RenameCategory(CategoryDefinition category, string? name)
        {
            _editingCategoryId = null;

            // Names are compared after trimming, so " Foo " on a category named "Foo" is ignored
            // and no update is sent.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == category.Name)
                return;

            category.Name = name.Trim();
            await CategoryService.UpdateCategory(category);
        }

        private async Task UpdateCategoryIcon(CategoryDefinition category, string icon)
        {
            category.Icon = icon;
            await CategoryService.UpdateCategory(category);
        }

        private async Task UpdateCategoryColor(CategoryDefinition category, string color)
        {
            category.Color = color;
            await CategoryService.UpdateCategory(category);
        }

        private async Task DeleteCategory(CategoryDefinition category)
        {
            // DisplayName is used in the message so system categories appear under their localized
            // name.
            if (!await AlertService.ShowConfirm(
                L["Delete category?"],
                L["\"{0}\" and all its instances will be deleted. Assignments on measurements will be removed.", DisplayName(category)],
                new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger }))
                return;

            await CategoryService.DeleteCategory(category);
            await Load();
        }

        private async Task AddInstance(CategoryDefinition category)
        {
            var name = await AlertService.ShowInput(L["Add instance"], L["Instance name"],
                new AlertInputOptions { ConfirmButton = L["Create"], CancelButton = L["Cancel"] });

            if (string.IsNullOrWhiteSpace(name))
                return;

            try
            {
                // A failure is shown as an alert and returns early, leaving the expansion and
                // lists as they were.
                await CategoryService.GetOrCreateInstanceByName(category.Identifier, name);
            }
            catch (Exception e)
            {
                await AlertService.ShowError(L["Not possible"], UserMessages.For(e, L));
                return;
            }

            _expandedId = category.Identifier;
            await Load();
        }

        private void StartInstanceRename(CategoryInstance instance)
        {
            // Instances with a SystemKey cannot be renamed, so the editor never opens for them.
            if (instance.SystemKey != null)
                return;

            _editingInstanceId = instance.Identifier;
            _focusRenameInput = true;
        }

        private async Task RenameInstance(CategoryInstance instance, string? name)
        {
            _editingInstanceId = null;

            if (string.IsNullOrWhiteSpace(name) || name.Trim() == instance.Name)
                return;

            // The old name is kept so the object can be restored if the service rejects the new
            // one.
            var previous = instance.Name;
            instance.Name = name.Trim();

            try
            {
                await CategoryService.UpdateInstance(instance);
            }
            catch (Exception e)
            {
                instance.Name = previous;
                await AlertService.ShowError(L["Not possible"], UserMessages.For(e, L));
            }
        }

        private async Task UpdateInstanceDescription(CategoryInstance instance, string? description)
        {
            // Blank input is stored as null, so "  " clears the description and " x " becomes "x";
            // an unchanged value skips the update.
            var value = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

            if (value == instance.Description)
                return;

            instance.Description = value;
            await CategoryService.UpdateInstance(instance);
        }

        private async Task UpdateInstanceColor(CategoryInstance instance, string color)
        {
            instance.Color = color;
            await CategoryService.UpdateInstance(instance);
        }

        private async Task ToggleArchived(CategoryInstance instance)
        {
            // Passes the inverse of the current state, so each call flips archived on or off.
            await CategoryService.SetArchived(instance, !instance.IsArchived);
        }

        private async Task DeleteInstance(CategoryInstance instance)
        {
            // The usage count is fetched before confirming so the message can tell how many
            // assignments will be removed.
            var usage = await CategoryService.CountAssignedMeasurements(instance);

            if (!await AlertService.ShowConfirm(
                L["Delete instance?"],
                L["\"{0}\" is assigned to {1} measurements. The assignments will be removed. Archiving keeps them.", instance.Name, usage],
                new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger }))
                return;

            await CategoryService.DeleteInstance(instance);
            await Load();
        }

        public void Dispose()
        {
            // The null check covers disposal before OnInitializedAsync has subscribed the handler.
            if (_onCategoriesChanged != null)
                CategoryService.OnCategoriesChanged -= _onCategoriesChanged;
        }
    }
}
