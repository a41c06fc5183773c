/*
 * Blazor window that lists licences from an injected licence service, imports licence files chosen
 * through a file picker, removes a licence after confirmation and registers the licence store path
 * with the Hub. OnInitializedAsync subscribes to the service's LicencesChanged event, loads the
 * list and then syncs with the Hub; Dispose removes the subscription. Every load goes through
 * ReloadLicences, which refreshes the list, the redundant count and the loading flag together.
 * Import and removal set _busy for their duration and reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.SeltaVex.Licensing;

namespace Zalralix.Pages
{
    /// <summary>
    /// Licence management window - install, inspect and remove licences for
    /// Zalralix and connected devices.
    /// </summary>
    public partial class LicenceManager : ZalralixWindow, IDisposable
    {
        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        [Inject]
        private IAlertService AlertService { get; set; }

        [Inject]
        private IFilePickerService FilePicker { get; set; }

        [Inject]
        private IElementsHubService ElementsHub { get; set; }

        [Inject]
        private ILicenceManagerService Licences { get; set; }

        public override int Width { get; set; } = 780;
        public override int Height { get; set; } = 620;

        /// <summary>Cannot be maximised.</summary>
        public override bool CanMaximize { get; set; } = false;

        /// <summary>
        /// Starts as an empty list rather than null, so VisibleLicences and the counts work before
        /// the first load finishes.
        /// </summary>
        private IReadOnlyList<LicenceInfo> _licences = Array.Empty<LicenceInfo>();
        private bool _loading = true;
        private bool _busy;
        private bool _showRedundant;
        private int _redundantCount;
        private bool _hubRegistered;

        private string _importMessage;
        private bool _importMessageIsError;

        /// <summary>
        /// Token of the single expanded licence; null means none is expanded.
        /// </summary>
        private string _expandedToken;

        /// <summary>
        /// Redundant licences are hidden unless _showRedundant is set. Ordering by IsRedundant puts
        /// non-redundant ones first, because false sorts before true. Within each group the latest
        /// ValidUntil comes first, and a null ValidUntil counts as MinValue, so it sorts last. Ties
        /// are broken by name, ignoring case.
        /// </summary>
        private IEnumerable<LicenceInfo> VisibleLicences =>
            _licences
                .Where(licence => _showRedundant || !licence.IsRedundant)
                .OrderBy(licence => licence.IsRedundant)
                .ThenByDescending(licence => licence.ValidUntil ?? DateTimeOffset.MinValue)
                .ThenBy(licence => licence.Name, StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc/>
        protected override async Task OnInitializedAsync()
        {
            Title = L["Licence Manager"];

            // Subscribing before the first load means a change raised during that load still
            // triggers a reload. Dispose must remove this handler, because the service holds a
            // reference to the window.
            Licences.LicencesChanged += OnLicencesChanged;

            await ReloadLicences();
            await SyncWithHub();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Licences.LicencesChanged -= OnLicencesChanged;
        }

        private void OnLicencesChanged(object sender, EventArgs e)
        {
            // InvokeAsync runs the reload on the component's synchronisation context, because the
            // event may be raised from another thread. StateHasChanged is called explicitly, since
            // an event-driven update does not re-render by itself.
            _ = InvokeAsync(async () =>
            {
                await ReloadLicences();
                StateHasChanged();
            });
        }

        private async Task ReloadLicences()
        {
            _licences = await Licences.GetLicences();
            _redundantCount = _licences.Count(licence => licence.IsRedundant);
            // _loading is cleared only after GetLicences returns, so it stays true if that call
            // throws.
            _loading = false;
        }

        /// <summary>
        /// Registers this window's licence folder with the Hub so that devices
        /// read licences from the same store.
        /// </summary>
        private async Task SyncWithHub()
        {
            // When the Hub is unavailable, _hubRegistered keeps its previous value and no
            // re-render is requested.
            if (!ElementsHub.IsAvailable)
            {
                return;
            }

            bool registered = await ElementsHub.RegisterLicenceSource(Licences.StorePath);

            _hubRegistered = registered;
            StateHasChanged();
        }

        private async Task ImportLicences()
        {
            IReadOnlyList<string> files = await FilePicker.PickFilesAsync(new FilePickerOptions
            {
                Title = L["Select licence files"],
                AllowMultiple = true,
                Filter = "Licence files|*.txt;*.json;*.zip;*.lic;*.jwt;*.key|All files|*.*",
            });

            // A cancelled pick yields an empty list, so the state and any earlier message stay
            // unchanged.
            if (files.Count == 0)
            {
                return;
            }

            _busy = true;
            _importMessage = null;

            try
            {
                LicenceImportResult result = await Licences.ImportFiles(files);

                List<string> parts = new()
                {
                    L.Plural(result.Imported, "Imported {0} licence", "Imported {0} licences").Value,
                };

                if (result.Duplicates > 0)
                {
                    parts.Add(L["{0} duplicates skipped", result.Duplicates].Value);
                }

                if (result.Rejected > 0)
                {
                    parts.Add(L["{0} rejected", result.Rejected].Value);
                }

                _importMessage = string.Join(" · ", parts);
                // Only a run that imported nothing and had rejections or errors counts as an
                // error. For example, 0 imported with 2 duplicates is not an error, while 0
                // imported with 1 rejected is.
                _importMessageIsError = result.Imported == 0 && (result.Rejected > 0 || result.Errors.Count > 0);

                if (result.Errors.Count > 0)
                {
                    // At most three distinct error texts are appended, which keeps the message
                    // short.
                    _importMessage += " — " + string.Join("; ", result.Errors.Distinct().Take(3));
                }

                await ReloadLicences();
                await SyncWithHub();
            }
            catch (Exception e)
            {
                // On an exception the list is neither reloaded nor synced, and the message shows
                // the exception text.
                _importMessage = e.Message;
                _importMessageIsError = true;
            }
            finally
            {
                _busy = false;
            }
        }

        private async Task RemoveLicence(LicenceInfo licence)
        {
            bool confirmed = await AlertService.ShowConfirm(
                L["Remove"],
                L["Remove the licence \"{0}\"?", licence.Name]);

            if (!confirmed)
            {
                return;
            }

            // There is no catch here, so a failure propagates to the caller; the finally block
            // still clears _busy.
            _busy = true;

            try
            {
                await Licences.RemoveLicence(licence.Token);
                // The expansion is cleared because the removed licence's token no longer matches
                // any row.
                _expandedToken = null;
                await ReloadLicences();
            }
            finally
            {
                _busy = false;
            }
        }

        private void ToggleExpanded(LicenceInfo licence)
        {
            // Selecting the expanded licence again collapses it, and selecting another licence
            // switches the expansion to that one.
            _expandedToken = _expandedToken == licence.Token ? null : licence.Token;
        }

        private void OnShowRedundantChanged(bool value)
        {
            _showRedundant = value;
        }

        /// <summary>
        /// The guarded Valid arm must come before the plain Valid arm, or superseded licences would
        /// map to "valid". Any status other than Valid or Expired maps to "invalid".
        /// </summary>
        private static string StatusClass(LicenceInfo licence) => licence.Status switch
        {
            TokenStatus.Valid when licence.IsRedundant => "redundant",
            TokenStatus.Valid => "valid",
            TokenStatus.Expired => "expired",
            _ => "invalid",
        };

        /// <summary>
        /// Uses the same arm order as StatusClass, so a licence's icon always matches its class.
        /// </summary>
        private static string StatusIcon(LicenceInfo licence) => licence.Status switch
        {
            TokenStatus.Valid when licence.IsRedundant => "history",
            TokenStatus.Valid => "circle-check",
            TokenStatus.Expired => "clock",
            _ => "circle-x",
        };

        /// <summary>
        /// Localised text that follows the same status mapping, with superseded shown for redundant
        /// valid licences.
        /// </summary>
        private string StatusText(LicenceInfo licence) => licence.Status switch
        {
            TokenStatus.Valid when licence.IsRedundant => L["Superseded"],
            TokenStatus.Valid => L["Valid"],
            TokenStatus.Expired => L["Expired"],
            _ => L["Invalid"],
        };
    }
}
