/*
 * Builds the fixed list of navigation targets shared by every window: plain child windows, the
 * licence manager and a measurement table. The list is created on the first read of Targets and
 * reused afterwards. The window targets carry no checks. The licence target is met only when
 * licensing is available. The table target checks that a bundle id is given and that the bundle
 * exists in the open database before OpenTable runs. OpenTable hands the opening to the table
 * windows, which share one opening task per bundle.
 */
using Zalralix.Services.Intents.Workflows;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Intents.Navigation;

/// <summary>
/// The targets shown on every window: the child windows — each at most one per program, except the
/// Image Lab and the porter editor — the licence manager and the measurement tables.
/// </summary>
public sealed class GlobalNavigationTargets : IGlobalNavigationTargets
{
    private IMeasurementService _measurements;
    private ILicenceManagerService _licences;
    private ITableWindows _tables;
    /// <summary>
    /// Null until Targets is first read; from then on it holds the same array.
    /// </summary>
    private IReadOnlyList<NavigationTarget> _targets;

    /// <summary>
    /// Tables is optional: without it, a private TableWindows is built over the same surfaces and
    /// measurement service.
    /// </summary>
    public GlobalNavigationTargets(IMeasurementService measurements, ILicenceManagerService licences, INavigationSurfaces surfaces, ITableWindows tables = null)
    {
        _measurements = measurements;
        _licences = licences;
        // Without an injected instance the targets keep their own table windows.
        _tables = tables ?? new TableWindows(surfaces, _measurements);
    }

    public IReadOnlyList<NavigationTarget> Targets
    {
        get
        {
            // The ??= builds the array only on the first read; later reads return the stored array
            // unchanged.
            return _targets ??= new[]
            {
                Window<global::Zalralix.Pages.Home>("home", "The start window: recent tables, import, databases."),
                Window<global::Zalralix.Pages.Settings>("settings", "The application settings window."),
                Window<global::Zalralix.Pages.SchemaManager>("schema-manager", "The schema manager window (measurement schemas of all devices)."),
                Window<global::Zalralix.Pages.CategoryBrowser>("category-browser", "The category browser window (projects, batches and other categories)."),
                Window<global::Zalralix.Pages.DatabaseBrowser>("database-browser", "The database browser window (all tables of the open database)."),
                Window<global::Zalralix.Pages.ImageLab>("image-lab-window", "The Image Lab in its own window, without a measurement.", single: false),
                Window<global::Zalralix.Pages.PorterEditor>("porter-editor", "The porter editor: write and test importers for file formats Zalralix does not read yet.", single: false),
                Window<global::Zalralix.Pages.MarketplaceBrowser>("marketplace", "The marketplace window."),
                Window<global::Zalralix.Pages.HubConnectWizard>("hub-connect", "The Elements Hub connection wizard."),
                Window<global::Zalralix.Pages.JobMode>("job-mode", "Job Mode: job templates, the part library and executed jobs with their pass/fail verdicts."),
                new NavigationTarget("licence-manager", "The licence manager window.", IntentHistory.None,
                    (_, _) => CorUI.CorWindow.OpenOrShow<global::Zalralix.Pages.LicenceManager>(),
                    _ => new[] { _licences.IsAvailable ? Prerequisite.Met("licensing") : Prerequisite.Unmet("licensing", "Licences are managed by the host application here.") },
                    null),
                // A table opens in its own window: a window only has the components of its own workspace.
                new NavigationTarget("table", "Opens a measurement table (bundle) in its own window. Needs bundleId; measurementId optionally selects a row.", IntentHistory.None,
                    OpenTable,
                    intent => new[] { string.IsNullOrWhiteSpace(intent.BundleId) ? Prerequisite.Unmet("bundle", "Pass bundleId: which table to open (list_measurement_bundles).") : Prerequisite.Met("bundle") },
                    async intent => await _measurements.GetMeasurementBundle(intent.BundleId) != null ? Array.Empty<Prerequisite>() : new[] { Prerequisite.Unmet("bundle", $"There is no table '{intent.BundleId}' in the open database.") }),
            };
        }
    }

    private async Task OpenTable(Navigate intent, IntentContext context)
    {
        // The measurement id is passed as the row to select on opening, so a freshly opened window
        // already shows it.
        var reached = await _tables.Reach(intent.BundleId, null, intent.MeasurementId, context.CancellationToken);
        var (table, fresh) = reached;
        // Fresh is true only when this call's own opening task won the race for the bundle. A
        // caller that found the window open, or waited on another caller's opening, goes on below.
        if (fresh)
        {
            return;
        }

        context.Step("bring the open table forward");
        // A window without a bring-forward callback is simply left where it is.
        await (table.BringForward?.Invoke() ?? Task.CompletedTask);
        if (intent.MeasurementId != null && table.Find("select") is { } select)
        {
            // The with-expression keeps BundleId and the rest of the intent, and only retargets it
            // to the window's select target with the measurement id as its value.
            await table.Dispatch(() => select.Open(intent with { Target = select.Name, Value = intent.MeasurementId }, context));
        }
    }

    /// <summary>
    /// Window targets carry no prerequisites, so they can always run.
    /// </summary>
    private static NavigationTarget Window<TWindow>(string name, string description, bool single = true)
        where TWindow : CorUI.CorWindow, new()
    {
        return new NavigationTarget(name, description, IntentHistory.None,
            (_, _) =>
            {
                // Windows marked as not single open a new instance on each request; all others
                // show the existing one if there is one.
                if (!single)
                {
                    return CorUI.CorWindow.Open<TWindow>((Action<TWindow>?)null, false, null, null);
                }

                return CorUI.CorWindow.OpenOrShow<TWindow>();
            },
            null,
            null);
    }
}
