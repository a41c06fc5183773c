/*
 * Shows a dialog that lists every reference tolerance, filters the list by name, and lets the user
 * attach each one to or detach it from the bundle named by BundleId, and import, export or delete
 * it. OnInitializedAsync loads the full list together with the set of identifiers already stored
 * on the bundle. Rendering reads both to pick an Add or Added button per row. Each change first
 * calls ComparisonService, then updates the local identifier set and asks DataTableService to
 * reload its comparison config so the table picks up the change. Without a BundleId the attached
 * set stays empty, and add and remove do nothing.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Components.ComparisonOptions
{
    public class ComparisonConfigPicker : CorDialog
    {
        /// <summary>
        /// Added as a bare attribute on every element this component emits, so styles scoped to
        /// this attribute apply; an element emitted without it will not match those styles.
        /// </summary>
        private const string CssScope = "b-xkcb6jtjle";

        [Inject]
        private IComparisonService ComparisonService { get; set; }

        [Inject]
        private IDataTableService DataTableService { get; set; }

        [Inject]
        private IAlertService AlertService { get; set; }

        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        /// <summary>
        /// Dialog defaults from CorDialog; the Page header inside shows a localized title instead
        /// of this fixed string.
        /// </summary>
        public override string Title { get; set; } = "Reference Tolerances";
        public override int Width { get; set; } = 500;
        public override int Height { get; set; } = 500;

        /// <summary>
        /// When null or empty, AddReference and RemoveReference return early, ImportReference skips
        /// attaching, and GetAttachedReferenceIds returns an empty set, so every row shows Add.
        /// </summary>
        [Parameter]
        public string BundleId { get; set; }

        /// <summary>
        /// Replaced wholesale by LoadReferences, never edited in place.
        /// </summary>
        private List<ReferenceTolerance> _references = new();
        /// <summary>
        /// Holds ToleranceId values stored on the bundle, giving each row a constant-time check for
        /// whether it is attached.
        /// </summary>
        private HashSet<string> _attachedReferenceIds = new();
        private string _searchQuery = "";

        /// <summary>
        /// Case-insensitive substring match on Name, e.g. query "bolt" keeps "M8 Bolt". An empty or
        /// whitespace-only query returns the whole list. It is evaluated lazily on every render, so
        /// it always reflects the current query.
        /// </summary>
        private IEnumerable<ReferenceTolerance> FilteredReferences
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_searchQuery))
                {
                    return _references.Where(reference =>
                        reference.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase));
                }
                return _references;
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can match frames between
        /// renders; inside the loop every item reuses 29 and 30.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Page>(0);
            builder.AddComponentParameter(1, "Title", L["Reference Tolerances"].Value);
            builder.AddComponentParameter(2, "ShowDialogCloseButton", true);
            builder.AddComponentParameter(3, "DialogCloseLabel", L["Close"].Value);
            builder.AddAttribute(4, "ToolbarItems", (RenderFragment)(toolbar =>
            {
                toolbar.OpenElement(5, "h4");
                toolbar.AddAttribute(6, CssScope);
                toolbar.AddContent(7, L["Reference Tolerances"].Value);
                toolbar.CloseElement();
                toolbar.AddMarkupContent(8, $"\n<div class=\"spacer\" {CssScope}></div>\n");
                toolbar.OpenElement(9, "button");
                toolbar.AddAttribute(10, "class", "icon");
                toolbar.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportReference));
                toolbar.AddAttribute(12, "title", L["Import"].Value);
                toolbar.AddAttribute(13, CssScope);
                toolbar.OpenComponent<LucideIcon>(14);
                toolbar.AddComponentParameter(15, "Name", "file-up");
                toolbar.CloseComponent();
                toolbar.CloseElement();
            }));
            builder.AddAttribute(16, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(17, "div");
                content.AddAttribute(18, "class", "content");
                content.AddAttribute(19, CssScope);
                content.OpenElement(20, "input");
                content.AddAttribute(21, "class", "search");
                content.AddAttribute(22, "placeholder", L["Search reference tolerances"].Value);
                // Manual two-way binding: oninput writes each keystroke into _searchQuery, the
                // event triggers a re-render, and the list filters while typing.
                content.AddAttribute(23, "value", BindConverter.FormatValue(_searchQuery));
                content.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _searchQuery = value), _searchQuery));
                // Marks the value attribute as the one oninput keeps updated, so the renderer does
                // not reset what the user typed.
                content.SetUpdatesAttributeName("value");
                content.AddAttribute(25, CssScope);
                content.CloseElement();
                content.AddMarkupContent(26, "\n");
                content.OpenComponent<List>(27);
                content.AddAttribute(28, "ChildContent", (RenderFragment)(list =>
                {
                    foreach (var reference in FilteredReferences)
                    {
                        // Computed outside the fragment lambda so each row captures its own
                        // attached state for BuildReferenceItem.
                        var isAttached = _attachedReferenceIds.Contains(reference.Identifier);
                        list.OpenComponent<ListItem>(29);
                        list.AddAttribute(30, "ChildContent", (RenderFragment)(item => BuildReferenceItem(item, reference, isAttached)));
                        list.CloseComponent();
                    }
                }));
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void BuildReferenceItem(RenderTreeBuilder item, ReferenceTolerance reference, bool isAttached)
        {
            item.OpenElement(31, "div");
            item.AddAttribute(32, "class", "item");
            item.AddAttribute(33, CssScope);
            item.OpenElement(34, "span");
            item.AddAttribute(35, "class", "name");
            item.AddAttribute(36, CssScope);
            item.AddContent(37, reference.Name);
            item.CloseElement();
            // The button toggles by state: an attached row shows Added and removes the reference
            // when clicked, and any other row shows Add and attaches it.
            if (isAttached)
            {
                item.OpenElement(38, "button");
                item.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveReference(reference)));
                item.AddAttribute(40, CssScope);
                item.AddContent(41, L["Added"].Value);
                item.CloseElement();
            }
            else
            {
                item.OpenElement(42, "button");
                item.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddReference(reference)));
                item.AddAttribute(44, CssScope);
                item.AddContent(45, L["Add"].Value);
                item.CloseElement();
            }
            item.OpenComponent<Menu>(46);
            item.AddComponentParameter(47, "IconButton", true);
            item.AddAttribute(48, "MenuButton", (RenderFragment)(button =>
            {
                button.OpenComponent<LucideIcon>(49);
                button.AddComponentParameter(50, "Name", "ellipsis");
                button.CloseComponent();
            }));
            // The menu content is built lazily per reference, so each Export and Delete handler is
            // bound to its own row's reference.
            item.AddAttribute(51, "MenuContent", (RenderFragment)(menu => BuildReferenceMenu(menu, reference)));
            item.CloseComponent();
            item.CloseElement();
        }

        private void BuildReferenceMenu(RenderTreeBuilder menu, ReferenceTolerance reference)
        {
            menu.OpenElement(52, "div");
            menu.AddAttribute(53, "class", "button-list");
            menu.AddAttribute(54, CssScope);
            menu.OpenElement(55, "button");
            menu.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportReference(reference)));
            // Stops the click from reaching ancestor handlers, so Export or Delete does not also
            // trigger clicks on the surrounding menu or list item.
            menu.AddEventStopPropagationAttribute(57, "onclick", true);
            menu.AddAttribute(58, CssScope);
            menu.OpenComponent<LucideIcon>(59);
            menu.AddComponentParameter(60, "Name", "file-down");
            menu.CloseComponent();
            menu.AddMarkupContent(61, "\n");
            menu.AddContent(62, L["Export"].Value);
            menu.CloseElement();
            menu.AddMarkupContent(63, "\n");
            menu.OpenElement(64, "button");
            menu.AddAttribute(65, "class", "danger");
            menu.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReference(reference)));
            menu.AddEventStopPropagationAttribute(67, "onclick", true);
            menu.AddAttribute(68, CssScope);
            menu.OpenComponent<LucideIcon>(69);
            menu.AddComponentParameter(70, "Name", "trash-2");
            menu.CloseComponent();
            menu.AddMarkupContent(71, "\n");
            menu.AddContent(72, L["Delete"].Value);
            menu.CloseElement();
            menu.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            await LoadReferences();
        }

        /// <summary>
        /// Reloads both the list and the attached set. StateHasChanged is called because this also
        /// runs from ImportReference and DeleteReference after other awaits.
        /// </summary>
        private async Task LoadReferences()
        {
            _references = (await ComparisonService.GetAllReferences()).ToList();
            _attachedReferenceIds = await GetAttachedReferenceIds();
            StateHasChanged();
        }

        private async Task AddReference(ReferenceTolerance reference)
        {
            // Skips when there is no bundle, no identifier, or the reference is already attached,
            // so the same tolerance is never stored twice on the bundle.
            if (string.IsNullOrEmpty(BundleId) || reference.Identifier == null || _attachedReferenceIds.Contains(reference.Identifier))
            {
                return;
            }

            // New attachments are stored as active.
            await ComparisonService.AddReferenceToBundle(BundleId, new StoredReferenceTolerance
            {
                ToleranceId = reference.Identifier,
                IsActive = true,
            });

            // The local set is updated only after the service call returns; if that call throws,
            // the row keeps showing Add.
            _attachedReferenceIds.Add(reference.Identifier);
            // The data table re-reads its comparison config so the newly attached tolerance takes
            // effect there.
            await DataTableService.LoadComparisonConfig();
            StateHasChanged();
        }

        private async Task RemoveReference(ReferenceTolerance reference)
        {
            // Mirrors the AddReference guard: it does nothing unless a bundle is set and this
            // reference is currently attached.
            if (string.IsNullOrEmpty(BundleId) || reference.Identifier == null || !_attachedReferenceIds.Contains(reference.Identifier))
            {
                return;
            }

            await ComparisonService.RemoveReferenceFromBundle(BundleId, reference.Identifier);
            _attachedReferenceIds.Remove(reference.Identifier);
            await DataTableService.LoadComparisonConfig();
            StateHasChanged();
        }

        private async Task ExportReference(ReferenceTolerance reference)
        {
            // Export needs an identifier; without one the click does nothing.
            if (reference.Identifier == null) return;
            await ComparisonService.ExportReference(reference.Identifier);
        }

        private async Task ImportReference()
        {
            // A null result or a result without an identifier ends the import without changes.
            var imported = await ComparisonService.ImportReference();
            if (imported?.Identifier == null) return;
            // Reloads first so the imported reference appears in the list before it is attached to
            // the bundle.
            await LoadReferences();
            if (!string.IsNullOrEmpty(BundleId))
            {
                await ComparisonService.AddReferenceToBundle(BundleId, new StoredReferenceTolerance
                {
                    ToleranceId = imported.Identifier,
                    IsActive = true,
                });
                _attachedReferenceIds.Add(imported.Identifier);
                await DataTableService.LoadComparisonConfig();
            }
        }

        private async Task DeleteReference(ReferenceTolerance reference)
        {
            if (reference.Identifier == null) return;

            // The reference name fills {0} in the localized message; the danger style marks the
            // action as destructive.
            var confirmed = await AlertService.ShowConfirm(L["Delete reference?"],
                L["\"{0}\" will be permanently deleted for every table that uses it.", reference.Name],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Delete"],
                    CancelButton = L["Cancel"],
                    Style = AlertStyle.Danger,
                });
            if (!confirmed) return;

            // Order matters: delete, refresh the table config that may have used it, then reload
            // the list and attached set so the row disappears.
            await ComparisonService.DeleteReference(reference.Identifier);
            await DataTableService.LoadComparisonConfig();
            await LoadReferences();
        }

        /// <summary>
        /// ToHashSet collapses duplicate ToleranceIds if the bundle stores one tolerance more than
        /// once.
        /// </summary>
        private async Task<HashSet<string>> GetAttachedReferenceIds()
        {
            if (string.IsNullOrEmpty(BundleId))
            {
                return new HashSet<string>();
            }

            var references = await ComparisonService.GetStoredReferencesForBundle(BundleId);
            return references.Select(reference => reference.ToleranceId).ToHashSet();
        }
    }
}
