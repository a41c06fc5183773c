/*
 * Loads the extension table states for the open data bundle and loads them again after every
 * change made here or announced by the registry. The component subscribes to the registry's
 * activation event when it initializes and unsubscribes in Dispose. The event handler runs the
 * reload and re-render through InvokeAsync. Each action writes through the extension table service
 * or the registry, then calls Load so that _states shows the stored result.
 */
using CorUI;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Analysis;
using Zalralix.Services;
using Zalralix.Services.Analysis;

namespace Zalralix.Pages;

/// <summary>
/// Switches analysis extensions on and off for the open database and lets them
/// set up their options.
///
/// A switched-off extension computes nothing.
/// </summary>
public partial class ExtensionManager : IDisposable
{
    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject]
    private IDataTableService DataTableService { get; set; } = null!;

    [Inject]
    private IExtensionTableService ExtensionTables { get; set; } = null!;

    [Inject]
    private IExtensionRegistry Registry { get; set; } = null!;


    /// <summary>
    /// Null when no bundle is open; in that case Load yields an empty list and the bundle actions
    /// return without doing anything.
    /// </summary>
    private string? BundleId => DataTableService.Bundle?.Identifier;

    /// <summary>
    /// Load replaces the whole list rather than changing it; it starts empty so the markup can
    /// render before the first load completes.
    /// </summary>
    private IReadOnlyList<ExtensionTableState> _states = [];


    protected override async Task OnInitializedAsync()
    {
        Registry.OnActivationChanged += OnActivationChanged;
        await Load();
    }

    public void Dispose()
    {
        Registry.OnActivationChanged -= OnActivationChanged;
    }

    private async Task Load()
    {
        _states = BundleId is null
            ? []
            : await ExtensionTables.Describe(BundleId);
    }

    private void OnActivationChanged(string extensionId, string? bundleId)
    {
        // A null bundle id matches whatever bundle is open, so it also causes a reload; events for
        // any other bundle are ignored.
        if (bundleId is null || bundleId == BundleId)
        {
            // The event may be raised off the renderer's context, so the reload and
            // StateHasChanged are marshalled through InvokeAsync; the returned task is discarded.
            _ = InvokeAsync(async () =>
            {
                await Load();
                StateHasChanged();
            });
        }
    }

    // --- Actions ------------------------------------------------------------

    private async Task SetActive(ExtensionTableState state, bool active)
    {
        if (BundleId is null)
        {
            return;
        }

        await ExtensionTables.SetActive(BundleId, state.Extension.Info.Id, active);
        await Load();
    }

    private async Task SetConfiguration(ExtensionTableState state, string json)
    {
        if (BundleId is null)
        {
            return;
        }

        await ExtensionTables.SetConfiguration(BundleId, state.Extension.Info.Id, json);
        await Load();
    }

    /// <summary>
    /// Goes through the registry rather than the bundle table, so unlike the other actions it does
    /// not need an open bundle.
    /// </summary>
    private async Task Enable(ExtensionTableState state)
    {
        await Registry.SetEnabled(state.Extension.Info.Id, true);
        await Load();
    }

    private static Task OpenLicenceManager()
        => CorWindow.OpenOrShow<LicenceManager>();

    private string DisplayName(string extensionId)
    {
        var extension = Registry.Find(extensionId);
        // Falls back to the raw id when the registry does not know the extension.
        return extension is null
            ? extensionId
            : ExtensionTexts.Localize(extension.Info.Names, extensionId);
    }
}
