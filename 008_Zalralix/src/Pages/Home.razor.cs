/*
 * Runs the start window: it lists the measurement tables of the active database, opens them, and
 * offers import, new-table, job, database-switching and licence entry points. Opening a table by
 * double-click goes through the intent runner to the "table" navigation target that OnInitialized
 * registers, and that target ends in OpenTableCore. Other windows are reached through Go with a
 * named Navigate intent. The list is filled once in OnInitializedAsync and re-read by ReloadTables
 * after renames, deletes and each window focus, where a sequence counter lets only the newest read
 * win. Subscriptions made during setup (navigation registration, the JavaScript focus reference,
 * the job event and the drop handler) are undone in Dispose, so that method has to stay in step
 * with them.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Components;
using Zalralix.Components.Account;
using Zalralix.Components.Open;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;
using Zalralix.Services.Open;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Identity;
using System.Globalization;

namespace Zalralix.Pages;

/// <summary>
/// Served at the root route and shown as its own window through the ZalralixWindow base, whose size
/// and chrome settings are overridden in the data region further down.
/// </summary>
[Route("/")]
public class Home : ZalralixWindow, IDisposable
{
    /// <summary>
    /// Computed once per process and shared by all instances. Anything from a plus sign onward is
    /// cut off, so a version of the form X+Y shows only X. A version without a plus sign passes
    /// through whole, because Split then returns a single element.
    /// </summary>
    private static readonly string AppVersion = AppHelpers.GetCurrentVersion(typeof(Home).Assembly).Split('+')[0];
    /// <summary>
    /// Created in OnInitialized. Go reads its Scope, and the fallback there covers a call made
    /// before this field is set.
    /// </summary>
    private NavigationSurface _navigation;
    /// <summary>
    /// The handle returned by NavigationSurfaces.Register. Disposing it in Dispose is the only undo
    /// of that registration shown here.
    /// </summary>
    private IDisposable _navigationRegistration;

    [Inject] public IIntentRunner Intents { get; set; }
    [Inject] public INavigationSurfaces NavigationSurfaces { get; set; }

    /// <summary>
    /// Builds and registers this window's navigation surface synchronously, before
    /// OnInitializedAsync runs, so the "table" target exists before any list item can be clicked.
    /// </summary>
    protected override void OnInitialized()
    {
        // The surface is keyed "home" and carries one target, "table". Its handler ignores the
        // second argument and hands the intent's BundleId to OpenTableCore. Its prerequisite
        // reports "bundle" as unmet when no loaded bundle has that identifier. The component's own
        // InvokeAsync is handed to the surface as well.
        _navigation = new NavigationSurface(
            "home",
            "start window",
            null,
            InvokeAsync,
            [
                new NavigationTarget(
                    "table",
                    "Opens a measurement table as the main window and closes the start window. Needs bundleId.",
                    IntentHistory.None,
                    (intent, _) => OpenTableCore(intent.BundleId),
                    intent => [
                        MeasurementBundles.Any(bundle => bundle.Identifier == intent.BundleId)
                            ? Prerequisite.Met("bundle")
                            : Prerequisite.Unmet("bundle",
                                $"There is no table '{intent.BundleId}' in this database.")],
                    null)
            ]);

        // Kept so Dispose can remove this surface. Without that, the registry would keep pointing
        // at a closed window.
        _navigationRegistration = NavigationSurfaces.Register(_navigation);
    }

    /// <summary>The single way something is opened from the start window — every
    /// trigger, button or automation, goes through the intent.</summary>
    private async Task Go(Navigate navigate)
    {
        // The start scope is the surface's scope, or "app" if _navigation has not been set yet.
        // Only a Failed outcome is handled here; every other outcome returns quietly.
        var result = await Intents.RunAsync(navigate, IntentStart.User(_navigation?.Scope ?? "app"));
        // The alert text prefers the runner's Reason and falls back to the intent result's Name
        // when Reason is null.
        if (result.Outcome == IntentOutcome.Failed)
            await AlertService.ShowError("Error", result.Reason ?? result.Name);
    }

    /// <summary>Opens a measurement table as the main window and closes the start
    /// window. Reached only via the "table" intent — the session is the bundle id.</summary>
    private async Task OpenTableCore(string bundleId)
    {
        // First throws InvalidOperationException if no loaded bundle matches bundleId. The "table"
        // target's prerequisite tests the same condition against the same MeasurementBundles list.
        var measurementBundle = MeasurementBundles.First(bundle => bundle.Identifier == bundleId);
        // The timestamp is only changed in memory here. It is written to the database by
        // UpdateMeasurementBundle at the end of this method.
        measurementBundle.LastAccessed = DateTime.Now;

        // A table that is already open is brought forward rather than opened again,
        // so the same data is never presented in two windows.
        var existing = NavigationSurfaces.Surfaces.FirstOrDefault(surface =>
            surface.Kind == "measurement" && surface.SessionKey == bundleId);
        // A measurement surface only counts as already open when it has Kind "measurement", the
        // same SessionKey, and a non-null BringForward delegate. If any of these is missing, a new
        // measurement window is opened instead.
        if (existing?.BringForward is { } bringForward)
            await bringForward();
        else
            await MeasurementService.OpenMeasurement(bundleId, measurementBundle.Name);

        // The start window is closed on both branches. The last-accessed change is saved
        // afterwards, through the measurement service and not through this window's state.
        await WindowContext.CloseAsync();
        await MeasurementService.UpdateMeasurementBundle(measurementBundle);
    }

    /// <summary>
    /// Reverses what setup did: the navigation registration, the JavaScript focus reference, the
    /// job event subscription and the drop handler. Each of those would otherwise keep this
    /// disposed component reachable.
    /// </summary>
    public void Dispose()
    {
        // The null-conditional operators cover disposal before setup finished. For example, the
        // focus reference is only created after the first render.
        _navigationRegistration?.Dispose();
        _focusReference?.Dispose();
        JobService.OnJobsChanged -= OnJobsChanged;
        // Setting the handler to null, rather than removing a specific delegate, clears whatever
        // handler the shared router holds at that moment.
        DropRouter.FilesDropped = null;
    }

    /// <summary>
    /// Builds the whole window. A rail on the left holds the brand, greeting, database summary,
    /// action buttons and tools. A stage on the right holds either the import progress panel or the
    /// searchable table list. An update notice and a drop overlay come last. The integer passed to
    /// each builder call is a fixed sequence number that Blazor's diffing uses to match frames
    /// between renders. These numbers must stay constant and keep rising through the method, even
    /// inside loops and branches.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "launcher");

        // The rail is passed as ChildContent of BrandBackdrop. Everything from here to the
        // matching CloseComponent is rendered inside that component.
        __builder.OpenComponent<BrandBackdrop>(3);
        __builder.AddComponentParameter(4, "Class", "launcher-rail");
        __builder.AddComponentParameter(5, "RaysWidth", "112%");
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "rail");

            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "rail-brand");
            __builder2.AddMarkupContent(13, "<img src=\"icon.png\" draggable=\"false\" width=\"40\" height=\"40\" alt>\r\n                ");
            __builder2.OpenElement(14, "div");
            __builder2.AddAttribute(15, "class", "rail-brand-text");
            __builder2.AddMarkupContent(17, "<span class=\"rail-brand-name\">Zalralix</span>\r\n                    ");
            __builder2.OpenElement(18, "span");
            __builder2.AddAttribute(19, "class", "rail-version");
            // The localized "Version" string receives AppVersion as its format argument, so the
            // build suffix removed above never appears in the rail.
            __builder2.AddContent(21, L["Version", AppVersion]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.AddMarkupContent(22, "\r\n\r\n            ");
            __builder2.OpenElement(23, "div");
            __builder2.AddAttribute(24, "class", "rail-greeting");
            __builder2.OpenElement(26, "h1");
            __builder2.AddContent(28, Greeting);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(29, "\r\n                ");
            __builder2.OpenComponent<AccountMenu>(30);
            __builder2.AddComponentParameter(31, "ButtonClass", "account-chip-button");
            __builder2.AddComponentParameter(32, "ShowIdentity", true);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(33, "\r\n                ");
            __builder2.OpenElement(34, "span");
            __builder2.AddAttribute(35, "class", "rail-database");
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(37);
            __builder2.AddComponentParameter(38, "Name", "database");
            __builder2.AddComponentParameter(39, "Size", 14);
            __builder2.CloseComponent();
            // Read into a local once, because ActiveDatabaseName searches KnownDatabases on every
            // access. When no known database is active, the name and the dot separator are left
            // out and only the table count is shown.
            var databaseName = ActiveDatabaseName;
            if (databaseName is not null)
            {
                __builder2.OpenElement(40, "span");
                __builder2.AddAttribute(41, "class", "rail-database-name");
                __builder2.AddAttribute(42, "title", ActiveDatabasePath);
                __builder2.AddContent(44, databaseName);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(45, "\r\n                        ");
                __builder2.AddMarkupContent(46, "<span class=\"rail-dot\">·</span>");
            }
            __builder2.OpenElement(47, "span");
            // Picks the singular or plural localized form from the count of all loaded bundles,
            // not the filtered ones. For example, 1 gives "1 table" and 3 gives "3 tables".
            __builder2.AddContent(49, LocalizerPlural.Plural(L, MeasurementBundles.Count, "{0} table", "{0} tables"));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.AddMarkupContent(50, "\r\n\r\n            ");
            __builder2.OpenElement(51, "div");
            __builder2.AddAttribute(52, "class", "rail-actions");
            __builder2.OpenElement(54, "button");
            __builder2.AddAttribute(55, "class", "action primary");
            // The four main actions share the Loading flag as their disabled state, so they cannot
            // be started again while the progress panel is showing.
            __builder2.AddAttribute(56, "disabled", Loading);
            __builder2.AddAttribute(57, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportMeasurement));
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(59);
            __builder2.AddComponentParameter(60, "Name", "file-down");
            __builder2.AddComponentParameter(61, "Size", 18);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(62, "\r\n                    ");
            __builder2.AddContent(63, L["Import Measurements"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(64, "\r\n                ");
            __builder2.OpenElement(65, "button");
            __builder2.AddAttribute(66, "class", "action primary");
            __builder2.AddAttribute(67, "disabled", Loading);
            __builder2.AddAttribute(68, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StartJob));
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(70);
            __builder2.AddComponentParameter(71, "Name", "clipboard-check");
            __builder2.AddComponentParameter(72, "Size", 18);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(73, "\r\n                    ");
            __builder2.AddContent(74, L["Start job"]);
            __builder2.CloseElement();
            // The continue button appears only while at least one job is in progress. _runningJobs
            // is sorted newest first, so element 0 is the most recently started job.
            if (_runningJobs.Count > 0)
            {
                __builder2.OpenElement(75, "button");
                __builder2.AddAttribute(76, "class", "action job-continue");
                __builder2.AddAttribute(77, "disabled", Loading);
                __builder2.AddAttribute(78, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ContinueJob));
                // With one job, both the tooltip and the label name it. With several, the label
                // shows the count while the tooltip still names the newest job, for example
                // "Continue a job (3)".
                __builder2.AddAttribute(79, "title", _runningJobs[0].Name);
                __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(81);
                __builder2.AddComponentParameter(82, "Name", "circle-play");
                __builder2.AddComponentParameter(83, "Size", 16);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(84, "\r\n                        ");
                __builder2.OpenElement(85, "span");
                __builder2.AddAttribute(86, "class", "action-text");
                __builder2.AddContent(88,
                    _runningJobs.Count == 1
                        ? L["Continue: {0}", _runningJobs[0].Name]
                        : L["Continue a job ({0})", _runningJobs.Count]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(89, "button");
            __builder2.AddAttribute(90, "class", "action");
            __builder2.AddAttribute(91, "disabled", Loading);
            __builder2.AddAttribute(92, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateNewTable));
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(94);
            __builder2.AddComponentParameter(95, "Name", "table-2");
            __builder2.AddComponentParameter(96, "Size", 16);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(97, "\r\n                    ");
            __builder2.AddContent(98, L["New Table"]);
            __builder2.CloseElement();
            // Set by the background check started in OnInitializedAsync. The button is therefore
            // absent on the first renders and appears once that check returns true.
            if (_canImportWithPorters)
            {
                __builder2.OpenElement(99, "button");
                __builder2.AddAttribute(100, "class", "action");
                __builder2.AddAttribute(101, "disabled", Loading);
                __builder2.AddAttribute(102, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportWithPorter));
                __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(104);
                __builder2.AddComponentParameter(105, "Name", "plug-zap");
                __builder2.AddComponentParameter(106, "Size", 16);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(107, "\r\n                        ");
                __builder2.AddContent(108, L["Open with porter…"]);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();

            __builder2.AddMarkupContent(109, "\r\n\r\n            ");
            __builder2.OpenElement(110, "div");
            __builder2.AddAttribute(111, "class", "rail-bottom");

            __builder2.OpenElement(113, "div");
            __builder2.AddAttribute(114, "class", "rail-tools");
            __builder2.OpenElement(116, "button");
            __builder2.AddAttribute(117, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NavigateToSettings));
            __builder2.AddAttribute(118, "class", "tool");
            __builder2.AddAttribute(119, "title", L["Settings"]);
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(121);
            __builder2.AddComponentParameter(122, "Name", "settings");
            __builder2.AddComponentParameter(123, "Size", 19);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(124, "\r\n                    ");
            __builder2.OpenComponent<CorUI.Controls.Menu>(125);
            __builder2.AddComponentParameter(126, "ButtonClass", "tool");
            __builder2.AddAttribute(127, "MenuButton", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                __builder3.OpenElement(128, "span");
                __builder3.AddAttribute(129, "title", L["Database"]);
                __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(131);
                __builder3.AddComponentParameter(132, "Name", "database");
                __builder3.AddComponentParameter(133, "Size", 19);
                __builder3.CloseComponent();
                __builder3.CloseElement();
            }));
            __builder2.AddAttribute(134, "MenuContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                __builder3.OpenElement(135, "div");
                __builder3.AddAttribute(136, "class", "menu-list button-list");
                __builder3.OpenElement(138, "button");
                __builder3.AddAttribute(139, "class", "menu-item");
                __builder3.AddAttribute(140, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenDatabaseBrowser));
                __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(142);
                __builder3.AddComponentParameter(143, "Name", "table-2");
                __builder3.AddComponentParameter(144, "Size", 14);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(145, "\r\n                                    ");
                __builder3.AddContent(146, L["Database browser"]);
                __builder3.CloseElement();
                // The "Databases" header and its entries are only drawn when at least one database
                // is known. KnownDatabases stays empty when the database switch service is
                // unavailable, because neither load path fills it then.
                if (KnownDatabases.Any())
                {
                    __builder3.OpenElement(147, "span");
                    __builder3.AddAttribute(148, "class", "menu-header");
                    __builder3.AddContent(150, L["Databases"]);
                    __builder3.CloseElement();
                    foreach (var known in KnownDatabases)
                    {
                        __builder3.OpenElement(151, "button");
                        // The active database is marked, disabled and shown with a check icon. An
                        // encrypted one gets a lock icon. Every other entry gets the plain
                        // database icon and calls SwitchDatabase when clicked.
                        __builder3.AddAttribute(152, "class", "menu-item " + (known.IsActive ? "active" : ""));
                        __builder3.AddAttribute(153, "disabled", known.IsActive);
                        __builder3.AddAttribute(154, "title", known.Path);
                        __builder3.AddAttribute(155, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SwitchDatabase(known)));
                        __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(157);
                        // The nested conditional gives precedence to the active state over the
                        // encrypted one, so an active encrypted database shows the check icon.
                        __builder3.AddComponentParameter(158, "Name", (known.IsActive ? "check" : known.IsEncrypted ? "lock" : "database"));
                        __builder3.AddComponentParameter(159, "Size", 14);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(160, "\r\n                                            ");
                        __builder3.OpenElement(161, "span");
                        __builder3.AddAttribute(162, "class", "menu-item-name");
                        __builder3.AddContent(164, known.Name ?? Path.GetFileName(known.Path));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                }
                // Opening, creating and importing databases all depend on the switch service being
                // available, and the menu hides the divider along with these three entries when it
                // is not.
                if (DatabaseSwitchService.IsAvailable)
                {
                    __builder3.AddMarkupContent(165, "<span class=\"menu-divider\"></span>\r\n                                    ");
                    __builder3.OpenElement(166, "button");
                    __builder3.AddAttribute(167, "class", "menu-item");
                    __builder3.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenOtherDatabase));
                    __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(170);
                    __builder3.AddComponentParameter(171, "Name", "folder-open");
                    __builder3.AddComponentParameter(172, "Size", 14);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(173, "\r\n                                        ");
                    __builder3.AddContent(174, L["Open database..."]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(175, "\r\n                                    ");
                    __builder3.OpenElement(176, "button");
                    __builder3.AddAttribute(177, "class", "menu-item");
                    __builder3.AddAttribute(178, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateDatabase));
                    __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(180);
                    __builder3.AddComponentParameter(181, "Name", "folder-plus");
                    __builder3.AddComponentParameter(182, "Size", 14);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(183, "\r\n                                        ");
                    __builder3.AddContent(184, L["New database..."]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(185, "\r\n                                    ");
                    __builder3.OpenElement(186, "button");
                    __builder3.AddAttribute(187, "class", "menu-item");
                    __builder3.AddAttribute(188, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportDatabaseZip));
                    __builder3.OpenComponent<InfiniLore.Lucide.LucideIcon>(190);
                    __builder3.AddComponentParameter(191, "Name", "file-archive");
                    __builder3.AddComponentParameter(192, "Size", 14);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(193, "\r\n                                        ");
                    __builder3.AddContent(194, L["Import database from ZIP..."]);
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(195, "\r\n                    ");
            __builder2.OpenElement(196, "button");
            __builder2.AddAttribute(197, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenCategoryBrowser));
            __builder2.AddAttribute(198, "class", "tool");
            __builder2.AddAttribute(199, "title", L["Categories"]);
            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(201);
            __builder2.AddComponentParameter(202, "Name", "tag");
            __builder2.AddComponentParameter(203, "Size", 19);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            // The licence tool button is rendered only when the licence service reports itself
            // available. The same manager is also reachable through the "licence-manager" intent.
            if (LicenceService.IsAvailable)
            {
                __builder2.OpenElement(204, "button");
                __builder2.AddAttribute(205, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenLicenceManager));
                __builder2.AddAttribute(206, "class", "tool");
                __builder2.AddAttribute(207, "title", L["Licence Manager"]);
                __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(209);
                __builder2.AddComponentParameter(210, "Name", "key-round");
                __builder2.AddComponentParameter(211, "Size", 19);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();

        __builder.AddMarkupContent(212, "\r\n\r\n    ");
        __builder.OpenElement(213, "div");
        __builder.AddAttribute(214, "class", "stage");
        __builder.AddMarkupContent(216, "<div class=\"toolbar-space cor-window-drag\"></div>");
        // While Loading is true, the stage shows only the progress panel, whose bar runs from 0 to
        // 1 against Progress. The search field, the list and the tip are not rendered at all
        // during that time.
        if (Loading)
        {
            __builder.OpenElement(217, "div");
            __builder.AddAttribute(218, "class", "importing");
            __builder.OpenElement(220, "div");
            __builder.AddAttribute(221, "class", "feature-icon");
            __builder.OpenComponent<InfiniLore.Lucide.LucideIcon>(223);
            __builder.AddComponentParameter(224, "Name", "file-down");
            __builder.AddComponentParameter(225, "Size", 26);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(226, "\r\n                ");
            __builder.OpenElement(227, "h2");
            __builder.AddContent(229, L["Importing Measurements"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(230, "\r\n                ");
            __builder.OpenComponent<CorUI.Controls.ProgressBar>(231);
            __builder.AddComponentParameter(232, "Min", 0.0);
            __builder.AddComponentParameter(233, "Max", 1.0);
            __builder.AddComponentParameter(234, "Value", Progress);
            __builder.CloseComponent();
            __builder.AddMarkupContent(235, "\r\n                ");
            __builder.OpenElement(236, "span");
            __builder.AddAttribute(237, "class", "importing-hint");
            __builder.OpenComponent<CorUI.Controls.Spinner>(239);
            __builder.CloseComponent();
            __builder.AddMarkupContent(240, "\r\n                    ");
            __builder.AddContent(241, L["May take some time"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(242, "\r\n                ");
            __builder.OpenElement(243, "button");
            __builder.AddAttribute(244, "class", "ghost");
            __builder.AddAttribute(245, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelImport));
            __builder.AddContent(247, L["Cancel"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(248, "div");
            __builder.AddAttribute(249, "class", "stage-header cor-window-drag");
            __builder.OpenElement(251, "h2");
            __builder.AddContent(253, L["Recently Opened"]);
            __builder.CloseElement();
            // The header count is hidden when the list is empty, and the search row below follows
            // the same rule. An empty database therefore shows only the empty-state message.
            if (MeasurementBundles.Count > 0)
            {
                __builder.OpenElement(254, "span");
                __builder.AddAttribute(255, "class", "count");
                __builder.AddContent(257, MeasurementBundles.Count);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (MeasurementBundles.Count > 0)
            {
                __builder.OpenElement(258, "div");
                __builder.AddAttribute(259, "class", "search-row");
                __builder.OpenComponent<InfiniLore.Lucide.LucideIcon>(261);
                __builder.AddComponentParameter(262, "Name", "search");
                __builder.AddComponentParameter(263, "Size", 16);
                __builder.CloseComponent();
                __builder.AddMarkupContent(264, "\r\n                    ");
                __builder.OpenElement(265, "input");
                __builder.AddAttribute(266, "type", "search");
                __builder.AddAttribute(267, "placeholder", L["Search"]);
                // SearchQuery is written on every input event, not on change, so FilteredBundles
                // is re-evaluated on each keystroke as the component re-renders.
                __builder.AddAttribute(268, "value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(SearchQuery));
                // A null event value becomes an empty string, which keeps SearchQuery non-null for
                // the Trim calls in FilteredBundles and in the no-match message.
                __builder.AddAttribute(269, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, __e => {
                    SearchQuery = __e.Value?.ToString() ?? string.Empty;
                }
                ));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(271, "div");
            __builder.AddAttribute(272, "class", "table-list");
            // Two empty states are kept apart. No bundles at all invites an import or a new table.
            // Bundles present but none matching repeats the trimmed query back to the user.
            if (!MeasurementBundles.Any())
            {
                __builder.OpenElement(274, "div");
                __builder.AddAttribute(275, "class", "empty");
                __builder.OpenElement(277, "div");
                __builder.AddAttribute(278, "class", "feature-icon");
                __builder.OpenComponent<InfiniLore.Lucide.LucideIcon>(280);
                __builder.AddComponentParameter(281, "Name", "sparkles");
                __builder.AddComponentParameter(282, "Size", 26);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(283, "\r\n                        ");
                __builder.OpenElement(284, "strong");
                __builder.AddContent(286, L["No Measurements"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(287, "\r\n                        ");
                __builder.OpenElement(288, "span");
                __builder.AddContent(290, L["Import a file or create a table to get started."]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (!FilteredBundles.Any())
            {
                // Reached only when bundles exist but the search filters out every one of them.
                __builder.OpenElement(291, "div");
                __builder.AddAttribute(292, "class", "empty");
                __builder.OpenElement(294, "strong");
                __builder.AddContent(296, L["Nothing matches \"{0}\"", SearchQuery.Trim()]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // Each bundle is wrapped in a context menu. The visible row is the trigger, and
                // right-clicking it opens the rename and delete actions.
                foreach (var measurementBundle in FilteredBundles)
                {
                    __builder.OpenComponent<CorUI.Controls.Menu>(297);
                    __builder.AddComponentParameter(298, "IsContextMenu", true);
                    __builder.AddAttribute(299, "ContextTrigger", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                        __builder2.OpenElement(300, "div");
                        // Compares by identifier, so the highlight survives ReloadTables replacing
                        // the bundle objects with freshly read ones.
                        __builder2.AddAttribute(301, "class", "table-item " + (SelectedMeasurementBundle == measurementBundle.Identifier ? "selected" : null));
                        __builder2.AddAttribute(302, "title", L["Double-click to open"]);
                        // A single click only selects the row. SelectMeasurement turns two quick
                        // clicks on the same row into opening the table.
                        __builder2.AddAttribute(303, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _ => SelectMeasurement(measurementBundle)));
                        __builder2.OpenElement(305, "span");
                        __builder2.AddAttribute(306, "class", "table-badge");
                        __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(308);
                        __builder2.AddComponentParameter(309, "Name", "sheet");
                        __builder2.AddComponentParameter(310, "Size", 18);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(311, "\r\n\r\n                                    ");
                        __builder2.OpenElement(312, "div");
                        __builder2.AddAttribute(313, "class", "details");
                        __builder2.OpenElement(315, "span");
                        __builder2.AddAttribute(316, "class", "name");
                        __builder2.AddContent(318, measurementBundle.Name);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(319, "\r\n                                        ");
                        __builder2.OpenElement(320, "span");
                        __builder2.AddAttribute(321, "class", "last-accessed");
                        // Formatted with the invariant culture, so the date layout does not change
                        // with the user's regional settings.
                        __builder2.AddContent(323, measurementBundle.LastAccessed.ToString(LastAccessedFormat, CultureInfo.InvariantCulture));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        // A non-null ManagedBy marks a bundle owned by something else. The row
                        // shows a lock, and the context menu below offers no rename or delete for
                        // it.
                        if (measurementBundle.ManagedBy != null)
                        {
                            __builder2.OpenElement(324, "span");
                            __builder2.AddAttribute(325, "class", "managed");
                            __builder2.AddAttribute(326, "title", L["Managed by"] + " " + measurementBundle.ManagedBy);
                            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(328);
                            __builder2.AddComponentParameter(329, "Name", "lock");
                            __builder2.AddComponentParameter(330, "Size", 14);
                            __builder2.CloseComponent();
                            __builder2.CloseElement();
                        }
                        __builder2.OpenElement(331, "span");
                        __builder2.AddAttribute(332, "class", "open-hint");
                        __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(334);
                        __builder2.AddComponentParameter(335, "Name", "chevron-right");
                        __builder2.AddComponentParameter(336, "Size", 16);
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }));
                    __builder.AddAttribute(337, "MenuContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                        __builder2.OpenElement(338, "div");
                        __builder2.AddAttribute(339, "class", "button-list");
                        // Rename and Delete are only offered for unmanaged bundles. A managed
                        // bundle's menu contains only the "Managed by" note.
                        if (measurementBundle.ManagedBy == null)
                        {
                            __builder2.OpenElement(341, "button");
                            __builder2.AddAttribute(342, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _ => Rename(measurementBundle)));
                            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(344);
                            __builder2.AddComponentParameter(345, "Name", "pencil");
                            __builder2.AddComponentParameter(346, "Size", 16);
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(347, "\r\n                                            ");
                            __builder2.AddContent(348, L["Rename"]);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(349, "\r\n                                        ");
                            __builder2.OpenElement(350, "button");
                            __builder2.AddAttribute(351, "class", "danger");
                            __builder2.AddAttribute(352, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _ => DeleteMeasurementBundle(measurementBundle.Identifier)));
                            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(354);
                            __builder2.AddComponentParameter(355, "Name", "trash-2");
                            __builder2.AddComponentParameter(356, "Size", 16);
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(357, "\r\n                                            ");
                            __builder2.AddContent(358, L["Delete"]);
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenElement(359, "span");
                            __builder2.AddAttribute(360, "class", "managed-hint");
                            __builder2.OpenComponent<InfiniLore.Lucide.LucideIcon>(362);
                            __builder2.AddComponentParameter(363, "Name", "lock");
                            __builder2.AddComponentParameter(364, "Size", 14);
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(365, "\r\n                                            ");
                            __builder2.AddContent(366, L["Managed by"]);
                            __builder2.AddContent(367, " ");
                            __builder2.AddContent(368, measurementBundle.ManagedBy);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }));
                    __builder.CloseComponent();
                }
            }
            __builder.CloseElement();
            __builder.OpenElement(369, "div");
            __builder.AddAttribute(370, "class", "tip-area");
            // The tip area belongs to the list branch, so it is hidden while the import progress
            // panel is shown.
            __builder.OpenComponent<DidYouKnow>(372);
            __builder.AddComponentParameter(373, "Class", "launcher-tip");
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(374, "\r\n\r\n");
        // Rendered outside the launcher div, so it is not part of the rail or stage layout.
        __builder.OpenComponent<UpdateNotification>(375);
        __builder.AddComponentParameter(376, "Class", "narrow");
        __builder.CloseComponent();

        __builder.AddMarkupContent(377, "\r\n\r\n");
        // The overlay's texts come from here. The drop itself is handled by the
        // DropRouter.FilesDropped handler set in OnInitializedAsync.
        __builder.OpenComponent<DropOverlay>(378);
        __builder.AddComponentParameter(379, "Text", (string)(L["Drop to open"]));
        __builder.AddComponentParameter(380, "Hint", (string)(L["Files, datasets and folders open in the open dialog."]));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Chooses a greeting from the current local hour and, when available, the user's given name.
    /// Without a signed-in user it returns a plain "Welcome".
    /// </summary>
    private string Greeting
    {
        get
        {
            // A null user means no account is signed in.
            UserProfile user = Accounts.CurrentUser;
            if (user is null)
                return L["Welcome"];

            // The name is trimmed, so a given name made only of spaces counts as empty and the
            // greeting without a name is used.
            string name = user.GivenName?.Trim();
            // Evaluated whenever the rail renders, so the greeting can change on a later re-render
            // without a reload.
            int hour = DateTime.Now.Hour;

            // Hours 0–4 and 18–23 give evening, 5–11 morning, and 12–17 afternoon. For example,
            // hour 4 is evening and hour 5 is morning. The name is only inserted when it is
            // non-empty after trimming.
            return string.IsNullOrEmpty(name)
                ? hour < 5 || hour >= 18 ? L["Good evening"]
                : hour < 12 ? L["Good morning"] : L["Good afternoon"]
                : hour < 5 || hour >= 18 ? L["Good evening, {0}", name]
                : hour < 12 ? L["Good morning, {0}", name] : L["Good afternoon, {0}", name];
        }
    }

    /// <summary>
    /// Null when no known database reports IsActive. If several did, the first in KnownDatabases
    /// would be used.
    /// </summary>
    private DatabaseInfo ActiveDatabase => KnownDatabases.FirstOrDefault(database => database.IsActive);

    /// <summary>
    /// Falls back to the last segment of the path when the database has no name. It is null only
    /// when there is no active database, and that null is what hides the name in the rail.
    /// </summary>
    private string ActiveDatabaseName => ActiveDatabase is { } database ? database.Name ?? Path.GetFileName(database.Path) : null;

    private string ActiveDatabasePath => ActiveDatabase?.Path;

    [Inject] private IJobService JobService { get; set; }
    [Inject] private IJSRuntime Js { get; set; }
    [Inject] private IUserAccountService Accounts { get; set; }
    [Inject] private SplashService Splash { get; set; }
    [Inject] private IAlertService AlertService { get; set; }
    [Inject] private IWindowContext WindowContext { get; set; }
    [Inject] private IStringLocalizer<Global> L { get; set; }
    [Inject] private ILicenceManagerService LicenceService { get; set; }
    [Inject] private IFilePickerService FilePickerService { get; set; }
    [Inject] private IDatabaseSwitchService DatabaseSwitchService { get; set; }
    [Inject] private IMeasurementService MeasurementService { get; set; }
    [Inject] private WindowDropRouter DropRouter { get; set; }

    #region data
    /// <summary>
    /// Starts empty, which FilteredBundles treats as showing every bundle.
    /// </summary>
    private string SearchQuery { get; set; } = string.Empty;

    /// <summary>
    /// Fixed window size of 820 by 540. The two boolean overrides below are left at false, so the
    /// window can be neither maximized nor resized.
    /// </summary>
    public override int Width { get; set; } = 820;
    public override int Height { get; set; } = 540;
    public override bool CanMaximize { get; set; }
    public override bool CanResize { get; set; }
    /// <summary>
    /// Applies only to the macOS window chrome and selects compact traffic-light buttons.
    /// </summary>
    public override MacWindowOptions MacWindowOptions { get; set; } = new()
    {
        MacTrafficLightStyle = MacTrafficLightStyle.Compact,
    };
    /// <summary>
    /// Gates the progress panel and disables the rail actions. CancelImport clears it. The code
    /// shown here never sets it to true.
    /// </summary>
    private bool Loading { get; set; }
    private double Progress { get; set; }
    private List<MeasurementBundle> MeasurementBundles { get; set; } = [];
    private string SelectedMeasurementBundle { get; set; }
    /// <summary>
    /// Time of the last row click on any row. Starting at MinValue makes the very first click too
    /// far from it to count as a double click.
    /// </summary>
    private DateTime _lastClickTime = DateTime.MinValue;
    /// <summary>
    /// Milliseconds allowed between two clicks on the same row for SelectMeasurement to treat them
    /// as a double click.
    /// </summary>
    private readonly int _doubleClickThreshold = 300;
    /// <summary>
    /// Replaced as a whole rather than changed in place. Only OnInitializedAsync and ReloadTables
    /// assign it, and both do so only when the switch service is available.
    /// </summary>
    private IReadOnlyList<DatabaseInfo> KnownDatabases { get; set; } = [];
    /// <summary>
    /// Lets JavaScript call OnWindowFocused on this instance. It is created on the first render and
    /// disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Home> _focusReference;
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Only jobs whose status is InProgress, newest first. It is rebuilt by LoadRunningJobs on
    /// start-up and on every job change.
    /// </summary>
    private List<Job> _runningJobs = [];
    /// <summary>
    /// Incremented at the start of each ReloadTables call. A call applies its result only if the
    /// counter has not moved since it began.
    /// </summary>
    private int _reloadSequence;
    /// <summary>
    /// False until the background check in OnInitializedAsync completes. It decides whether the
    /// porter import button is rendered.
    /// </summary>
    private bool _canImportWithPorters;
    #endregion

    /// <summary>
    /// Called from JavaScript when this window regains focus, so the list picks up
    /// anything that happened while it was away — an import that opened elsewhere,
    /// a table deleted from there, a rename.
    /// </summary>
    [JSInvokable]
    public Task OnWindowFocused() => ReloadTables();

    /// <summary>
    /// Filtering is lazy: every enumeration re-runs the Where, and the render enumerates it once
    /// for Any and again in the loop.
    /// </summary>
    private IEnumerable<MeasurementBundle> FilteredBundles
        {
        get
        {
            // The query is trimmed and matched anywhere in the name, ignoring case. For example, "
            // temp " matches "Room Temperature". Bundles with a null name never match.
            if (!string.IsNullOrWhiteSpace(SearchQuery))
                return MeasurementBundles.Where(bundle => bundle.Name?.Contains(SearchQuery.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);

            // A blank or whitespace-only query returns the full list unchanged.
            IEnumerable<MeasurementBundle> result = MeasurementBundles;
            return result;
        }
    }

    /// <summary>
    /// Only the first render does work here, because both steps below must happen exactly once per
    /// window.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The splash is closed once the start window has actually rendered, not when it starts
            // initializing.
            Splash.Close();
            // Created here rather than earlier because JavaScript interop calls are only
            // guaranteed to work after the first render.
            _focusReference = DotNetObjectReference.Create(this);
            // Passes the object reference and the method name as a string. Renaming
            // OnWindowFocused updates this call through nameof, but the method must keep its
            // JSInvokable attribute.
            await Js.InvokeVoidAsync("zalralixDom.onWindowFocus", _focusReference, nameof(OnWindowFocused));
        }
    }

    /// <summary>
    /// Reads the database from scratch, so it reflects whatever the database is now.
    /// Run when this window gains focus — an import that opened a table elsewhere,
    /// a table deleted there, a rename. A newer read wins; an older one that finishes
    /// late is dropped rather than overwriting fresher data.
    /// </summary>
    private async Task ReloadTables()
    {
        // Claims a sequence number before any await. For example, if read 1 starts, read 2 starts,
        // and read 1 finishes last, read 1 sees 2 != 1 and discards its data.
        var sequence = ++_reloadSequence;
        // Materialized with ToList, so the list assigned below is a fixed snapshot and not a query
        // that runs again.
        var bundles = (await ReadMeasurementBundles()).ToList();

        // When the switch service is unavailable, the current list is kept, so the later
        // assignment does not change it.
        IReadOnlyList<DatabaseInfo> knownDatabases = DatabaseSwitchService.IsAvailable
            ? await DatabaseSwitchService.GetKnownDatabases()
            : KnownDatabases;

        // Returning here leaves both lists untouched and skips the re-render. The newer call will
        // apply its own data.
        if (sequence != _reloadSequence)
            return;

        // Both lists are swapped together, after the sequence check, so the rail and the stage
        // never show data from two different reads.
        MeasurementBundles = bundles;
        KnownDatabases = knownDatabases;
        StateHasChanged();
    }

    /// <summary>
    /// The tables of the database. Without a Zalralix licence every read is refused, so the list
    /// stays empty and the start window still opens, with its way to the licence manager.
    /// </summary>
    private async Task<IEnumerable<MeasurementBundle>> ReadMeasurementBundles()
    {
        // Only exceptions that ZalralixLicence.IsRequired accepts are turned into an empty result.
        // Any other failure from GetMeasurementBundles reaches the caller.
        try
        {
            return await MeasurementService.GetMeasurementBundles();
        }
        catch (Exception ex) when (ZalralixLicence.IsRequired(ex))
        {
            // The empty result leaves the "No Measurements" state showing, while the rail's tools,
            // including the licence manager, stay usable.
            return [];
        }
    }

    /// <summary>
    /// Sets up the drop handler and the job subscription, then loads running jobs, tables and known
    /// databases in that order, re-rendering as each arrives. It ends by starting the porter check
    /// without waiting for it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Dropped paths are preselected in the open dialog. The body is run through InvokeAsync so
        // the dialog and OpenTables execute on the component's dispatcher, whichever thread the
        // router calls from.
        DropRouter.FilesDropped = paths => InvokeAsync(async () =>
        {
            OpenDialogResult result = await OpenDialog.Show(new() { Preselected = paths });
            await OpenTables(result);
        });

        // Reset to a fresh list before the loop below adds to it.
        MeasurementBundles = new List<MeasurementBundle>();
        // Subscribed before the first load, so a change that happens while jobs are loading still
        // triggers a refresh. Dispose removes this handler.
        JobService.OnJobsChanged += OnJobsChanged;

        // Awaited first, so the continue button can appear on the first render that follows.
        await LoadRunningJobs();

        // Incremental load: add each bundle as it's produced so the list renders
        // progressively instead of waiting for the whole thing.
        foreach (var measurementBundle in await ReadMeasurementBundles())
        {
            MeasurementBundles.Add(measurementBundle);
            StateHasChanged();
        }

        // Known databases are fetched only when switching is available. Otherwise the database
        // menu keeps its empty list and the rail shows no database name.
        if (DatabaseSwitchService.IsAvailable)
        {
            KnownDatabases = await DatabaseSwitchService.GetKnownDatabases();
            StateHasChanged();
        }

        // Runs the porter check on the thread pool and does not await it, so the window finishes
        // initializing without waiting for it.
        _ = Task.Run(async () =>
        {
            bool canImportWithPorters = await MeasurementService.CanImportWithPorters();
            // Back on the component's dispatcher before writing the field and asking for a render,
            // because StateHasChanged must not be called from a thread-pool thread.
            await InvokeAsync(() =>
            {
                _canImportWithPorters = canImportWithPorters;
                StateHasChanged();
            });
        });
    }

    /// <summary>
    /// Shows the unified open dialog. Every opened table — including the remembered
    /// "also open" ones — is opened straight through the measurement service;
    /// nothing depends on this window still being open.
    /// </summary>
    private async Task ImportMeasurement()
    {
        // Any exception from the dialog or from opening the tables ends in an error alert rather
        // than leaving the window. The start window then stays open.
        try
        {
            OpenDialogResult result = await OpenDialog.Show();
            await OpenTables(result);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    /// <summary>
    /// Opens every table the dialog returned, then closes the start window. When the dialog returns
    /// no tables, nothing is opened and the start window stays open.
    /// </summary>
    private async Task OpenTables(OpenDialogResult result)
    {
        // Covers a dialog that was cancelled or that picked nothing.
        if (result.Tables.Count == 0)
            return;

        // Open every table, but only bring the first one forward. The rest stay
        // open alongside it, ready when you switch.
        foreach (var table in result.Tables.Skip(1))
            await MeasurementService.OpenMeasurement(table.BundleId, table.Name, null, false);

        // The first table is opened last and without the extra arguments. For example, with tables
        // A, B and C, B and C are opened first with false as their last argument, then A.
        await MeasurementService.OpenMeasurement(result.Tables[0].BundleId, result.Tables[0].Name);
        // Closed only after every table has been opened, so a failure part-way leaves the start
        // window available for retrying.
        await WindowContext.CloseAsync();
    }

    /// <summary>Opens a file with any porter, choosing one explicitly.</summary>
    private async Task ImportWithPorter()
    {
        // Same flow as ImportMeasurement, except that ChooseImporter is set on the dialog options.
        try
        {
            OpenDialogResult result = await OpenDialog.Show(new() { ChooseImporter = true });
            await OpenTables(result);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    /// <summary>
    /// Hides the progress panel first, then requests cancellation. A null token source means there
    /// is nothing to cancel, and only the panel is closed.
    /// </summary>
    private async Task CancelImport()
    {
        // Cleared before the await, so the panel disappears even if the cancellation callbacks
        // take a while.
        Loading = false;
        if (_cancellationTokenSource != null)
            await _cancellationTokenSource.CancelAsync();
    }

    #region bundle actions
    /// <summary>
    /// Asks for a new name with the current one prefilled and saves it trimmed. Afterwards the list
    /// is re-read rather than patched in place.
    /// </summary>
    private async Task Rename(MeasurementBundle bundle)
    {
        string name = await AlertService.ShowInput(L["Rename"], L["Rename this measurement bundle"],
            new AlertInputOptions { DefaultValue = bundle.Name });
        // A blank answer, a cancelled prompt that returns null, or a name equal to the current one
        // after trimming changes nothing. For example, " Plot A " for a bundle named "Plot A" is
        // ignored.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == bundle.Name)
            return;

        // The bundle object from the current list is changed in place before saving, so the row
        // shows the new name even before the reload finishes.
        bundle.Name = name.Trim();
        await MeasurementService.UpdateMeasurementBundle(bundle);
        await ReloadTables();
    }

    /// <summary>
    /// Deletes one bundle after the user confirms. An empty id or an id not present in the loaded
    /// list returns without asking anything.
    /// </summary>
    private async Task DeleteMeasurementBundle(string measurementBundleId)
    {
        // Guards against an id that is null or made only of whitespace before any list lookup.
        if (string.IsNullOrWhiteSpace(measurementBundleId))
            return;

        // The bundle is looked up only to put its name in the confirmation text. A bundle missing
        // from the list is not deleted.
        var bundle = MeasurementBundles.FirstOrDefault(e => e.Identifier == measurementBundleId);
        if (bundle is null)
            return;

        if (!await AlertService.ShowConfirm(L["Delete from database?"],
                L["This permanently deletes the table \"{0}\" including all measurements and attachments.", bundle.Name ?? string.Empty],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Delete"],
                    CancelButton = L["Cancel"],
                    Style = AlertStyle.Warning,
                }))
            return;

        // Removed from the visible list before the database delete, so the row disappears straight
        // away. ReloadTables then replaces the list with what the database returns.
        MeasurementBundles.RemoveAll(e => e.Identifier == measurementBundleId);
        // Deletes the table with its measurements and attachments, as the confirmation text warns.
        // There is no undo path here.
        await MeasurementService.DeleteMeasurementBundle(measurementBundleId);

        // Re-read so the list reflects what really happened — a table another
        // copy deleted in the meantime will be gone too.
        await ReloadTables();
    }

    /// <summary>
    /// Prompts for a name, with "New Table" prefilled, creates the bundle, opens it and closes the
    /// start window.
    /// </summary>
    private async Task CreateNewTable()
    {
        string name = await AlertService.ShowInput(L["New Table"], L["Enter a name for the new measurement table"],
            new AlertInputOptions { DefaultValue = L["New Table"] });

        // A blank name or a cancelled prompt ends here, before anything is created.
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Only a non-empty id counts as created. Otherwise the start window stays open and nothing
        // is opened. Without a licence the table is refused, and the refusal is shown.
        try
        {
            // The trimmed name is stored. The opening call below receives the name as the user
            // typed it.
            string measurementId = await MeasurementService.CreateMeasurementBundle(name.Trim());
            // A null or empty id opens nothing, and the start window stays as it is.
            if (!string.IsNullOrEmpty(measurementId))
            {
                await MeasurementService.OpenMeasurement(measurementId, name);
                await WindowContext.CloseAsync();
            }
        }
        catch (Exception ex) when (ZalralixLicence.IsRequired(ex))
        {
            // Only licence refusals are shown here. Other failures while creating or opening the
            // table are not caught in this method.
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }
    #endregion

    /// <summary>
    /// These tools all pass through Go, so a failed navigation shows the same error alert for each
    /// of them.
    /// </summary>
    private Task NavigateToSettings() => Go(new Navigate("settings", null, null, null));
    private Task OpenCategoryBrowser() => Go(new Navigate("category-browser", null, null, null));
    private Task OpenDatabaseBrowser() => Go(new Navigate("database-browser", null, null, null));

    #region database switching
    /// <summary>
    /// Switches to a known database, with errors reported by RunDatabaseAction.
    /// </summary>
    private async Task SwitchDatabase(DatabaseInfo database)
    {
        // The active entry is already disabled in the menu. This check also stops a redundant
        // switch when the method is reached some other way.
        if (database.IsActive)
            return;

        await RunDatabaseAction(() => DatabaseSwitchService.SwitchToDatabase(database.Path));
    }

    // Opens any folder as a database, offering to create one where there is none.
    private async Task OpenOtherDatabase()
    {
        // A null folder means the picker was closed without a choice, and nothing else happens.
        string folder = await FilePickerService.PickFolderAsync(new()
        {
            Title = L["Open database"],
        });
        if (folder is null)
            return;

        // An existing database is recognised only by the file local-measurements.db directly
        // inside the folder. Any other folder needs the user's confirmation before
        // SwitchToDatabase is called with it.
        if (!File.Exists(Path.Combine(folder, "local-measurements.db")))
        {
            if (!await AlertService.ShowConfirm(L["Create database here?"],
                    L["The folder does not contain an Zalralix database. Create a new database in this folder?"]))
                return;
        }

        await RunDatabaseAction(() => DatabaseSwitchService.SwitchToDatabase(folder));
    }

    /// <summary>
    /// Asks for a name first and the parent folder second. Cancelling either step stops before
    /// anything is created.
    /// </summary>
    private async Task CreateDatabase()
    {
        var name = await AlertService.ShowInput(L["New database"], L["Enter a name for the new database"]);
        if (string.IsNullOrWhiteSpace(name))
            return;

        // A null parent means the folder picker was dismissed.
        string parent = await FilePickerService.PickFolderAsync(new()
        {
            Title = L["Choose where to create the database"],
        });
        if (parent is null)
            return;

        // The name is trimmed before it is handed on. The folder layout under parent is left to
        // the switch service.
        await RunDatabaseAction(() => DatabaseSwitchService.CreateDatabase(parent, name.Trim()));
    }

    /// <summary>
    /// Imports a database from a ZIP file: pick one file, pick a target folder, and extract there
    /// through the switch service.
    /// </summary>
    private async Task ImportDatabaseZip()
    {
        var zipPath = await FilePickerService.PickFilesAsync(new()
        {
            Title = L["Import database from ZIP"],
            Filter = "ZIP|*.zip",
        });
        // Only the first picked file is used. An empty selection becomes null and ends the import.
        var file = zipPath.Count == 0 ? null : zipPath[0];
        if (file is null)
            return;

        // The extraction target is asked for only after a ZIP has been chosen.
        string parent = await FilePickerService.PickFolderAsync(new()
        {
            Title = L["Choose where to extract the database"],
        });
        if (parent is null)
            return;

        await RunDatabaseAction(() => DatabaseSwitchService.ImportFromZip(file, parent));
    }

    /// <summary>
    /// Shared error handling for every database action. A cancellation is ignored without any
    /// message, and any other exception becomes an error alert with the exception's message.
    /// </summary>
    private async Task RunDatabaseAction(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // user cancelled the picker — nothing to report
        }
        catch (Exception ex)
        {
            // The exception is reported and not rethrown, so a failed switch leaves the start
            // window open on the current database.
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }
    #endregion

    /// <summary>
    /// The licence manager and the job overview are both opened through Go, so a failed navigation
    /// is reported the same way.
    /// </summary>
    private Task OpenLicenceManager() => Go(new Navigate("licence-manager", null, null, null));
    private Task OpenJobMode() => Go(new Navigate("job-mode", null, null, null));

    /// <summary>
    /// Rebuilds the running-job list used by the continue button.
    /// </summary>
    private async Task LoadRunningJobs()
    {
        try
        {
            var all = await JobService.GetJobs();
            // Keeps only InProgress jobs, sorted newest first by start time. A job without a
            // StartedAt is sorted by its CreatedAt instead.
            _runningJobs = [.. all
                .Where(job => job.Status is Jalsavo.DataVault.Entities.Business.Jobs.JobStatus.InProgress)
                .OrderByDescending(job => job.StartedAt ?? job.CreatedAt)];
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the job service leaves an empty list, which hides
            // the continue button. Other exceptions are not caught here.
            _runningJobs = [];
        }
    }

    /// <summary>
    /// Sends the user to a job setup or to the job overview, depending on how many templates exist.
    /// </summary>
    private async Task StartJob()
    {
        // One saved job shouldn't cost a page — open it straight away, close to the
        // panel. The page is only there to choose between several.
        var templates = (await JobService.GetTemplates()).ToList();
        // Exactly one template opens its setup directly. Zero or two and more templates lead to
        // the job-mode overview.
        if (templates.Count == 1)
            await JobRunner.OpenSetup(templates[0].Identifier);
        else
            await OpenJobMode();
    }

    /// <summary>
    /// Handler for the job service's change event. It is subscribed in OnInitializedAsync and
    /// removed in Dispose.
    /// </summary>
    private void OnJobsChanged()
    {
        // The event may be raised outside the component's dispatcher. InvokeAsync moves the reload
        // and the render onto it, and the returned task is discarded on purpose.
        _ = InvokeAsync(async () =>
        {
            await LoadRunningJobs();
            StateHasChanged();
        });
    }

    /// <summary>
    /// With a single running job, that job is opened directly. With several, the overview is opened
    /// so the user can choose. The button that calls this only exists when at least one job is
    /// running.
    /// </summary>
    private Task ContinueJob() => _runningJobs.Count == 1
        ? JobRunner.OpenFor(_runningJobs[0].Identifier)
        : OpenJobMode();

    /// <summary>
    /// Selects the clicked row and treats a second click on the same row within
    /// _doubleClickThreshold milliseconds as a request to open the table.
    /// </summary>
    private async Task SelectMeasurement(MeasurementBundle measurementBundle)
    {
        string bundleId = measurementBundle?.Identifier;
        // A null bundle or one without an identifier is ignored, and neither the selection nor the
        // click time is changed.
        if (measurementBundle is null || string.IsNullOrEmpty(bundleId))
            return;

        // The old selection is kept so the check below can tell whether the second click landed on
        // the row that was already selected.
        string previousSelection = SelectedMeasurementBundle;
        SelectedMeasurementBundle = bundleId;

        // The click time is updated on every valid click, so three quick clicks count as a double
        // click on the second click and again on the third.
        var now = DateTime.Now;
        var timeSinceLastClick = (now - _lastClickTime).TotalMilliseconds;
        _lastClickTime = now;

        // For example, row A clicked at 0 ms and again at 250 ms opens A. The same clicks 400 ms
        // apart, or a first click on B followed by A at 250 ms, only select the row.
        if (timeSinceLastClick <= _doubleClickThreshold && previousSelection == bundleId)
            await Go(new Navigate("table", null, bundleId, null));
    }
}
