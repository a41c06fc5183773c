/*
 * Code-behind for a Blazor page that lists the porters held by PorterProjectService and lets the
 * user switch one off, import or export a package, trust a changed porter, replace another holder
 * of an id or remove a package. On initialization it subscribes to the service's Changed event and
 * initializes the service if it has not been initialized yet, and Dispose unsubscribes again.
 * Actions that need consent first ask through the alert service, and most then run through
 * Guarded, which turns any exception into an error alert. Subtitle builds each row's one-line
 * status from the porter's source, its version and the first state that applies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Porters;

namespace Zalralix.Components.Porters
{
    /// <summary>
    /// The settings page for porter packages: which porters load, the folder they come from, a note
    /// where a duplicate id or a licence shut them out, and the switch that turns one off without
    /// deleting its folder.
    /// </summary>
    public partial class PortersSettings : ComponentBase, IDisposable
    {
        [Inject]
        private IStringLocalizer<Global> L { get; set; } = null!;

        [Inject]
        private IAlertService AlertService { get; set; } = null!;

        [Inject]
        private IFilePickerService FilePicker { get; set; } = null!;

        [Inject]
        private PorterProjectService Porters { get; set; } = null!;

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before awaiting Initialize means any Changed raised while the service
            // initializes already reaches this component.
            Porters.Changed += OnChanged;
            if (!Porters.Initialized)
            {
                await Porters.Initialize();
            }
        }

        public void Dispose()
        {
            // Without this the service would keep a handler into a disposed component.
            Porters.Changed -= OnChanged;
        }

        private void OnChanged()
        {
            // Changed may be raised outside the renderer's context, so InvokeAsync queues the
            // re-render there; the handler is void, so the returned task is discarded.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Any source other than Package or Shipped, such as a folder-based porter, gets the folder
        /// icon.
        /// </summary>
        private static string Icon(LoadedPorter porter) => porter.Source switch
        {
            PorterSource.Package => "package",
            PorterSource.Shipped => "badge-check",
            _ => "folder-code",
        };

        private Task SetEnabled(LoadedPorter porter, bool enabled)
        {
            // The service stores a disabled flag, so the switch's enabled value is inverted before
            // it is passed on.
            return Guarded(() => Porters.SetDisabled(porter.Id, !enabled));
        }

        /// <summary>
        /// Runs a porter action and tells the user when it fails; the list rebuilds through Changed
        /// anyway, so a successful run needs no explicit refresh.
        /// </summary>
        private async Task Guarded(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Not possible"], UserMessages.For(ex, L));
                // Re-renders after the error alert, since only a successful run can count on
                // Changed to refresh the list.
                StateHasChanged();
            }
        }

        private string Subtitle(LoadedPorter porter)
        {
            // Porters that are neither packaged nor shipped show their folder path as their
            // source.
            var source = porter.Source switch
            {
                PorterSource.Package => L["Imported package"].Value,
                PorterSource.Shipped => L["Shipped with Zalralix"].Value,
                _ => porter.Folder,
            };

            var version = porter.Manifest?.Version;
            // A null or empty version leaves versionText null, and the filter at the end drops it.
            var versionText = version != null && version.Length > 0 ? L["version {0}", version].Value : null;

            // The first matching state wins: a porter that is switched off and also a duplicate
            // shows only "switched off". A failed porter shows its manifest error if it has one,
            // otherwise a count of error diagnostics, e.g. two errors give "2 build errors".
            var state = porter.IsDisabled
                ? L["switched off"].Value
                : porter.DuplicateOf != null
                    ? L["not loaded: {0} uses the same id", porter.DuplicateOf].Value
                    : porter.NeedsTrust
                        ? L["changed since it was trusted, not loaded"].Value
                        : porter.MissingLicence != null
                            ? L["needs a licence ({0})", porter.MissingLicence].Value
                            : porter.Succeeded
                                ? Provides(porter)
                                : porter.ManifestError ?? LocalizerPlural.Plural(
                                    L,
                                    porter.Diagnostics.Count(diagnostic => diagnostic.IsError),
                                    "{0} build error",
                                    "{0} build errors");

            // Empty parts are skipped, so an imported package with version "1.2" that provides one
            // importer reads, untranslated, "Imported package · version 1.2 · 1 importer".
            return string.Join(" · ", new[] { source, versionText, state }.Where(part => !string.IsNullOrEmpty(part)));
        }

        private string Provides(LoadedPorter porter)
        {
            // Kinds with a count of zero are left out; a porter that offers none yields an empty
            // string, which Subtitle then drops.
            return string.Join(
                ", ",
                new[]
                {
                    porter.Importers.Count > 0 ? LocalizerPlural.Plural(L, porter.Importers.Count, "{0} importer", "{0} importers") : null,
                    porter.Exporters.Count > 0 ? LocalizerPlural.Plural(L, porter.Exporters.Count, "{0} workflow exporter", "{0} workflow exporters") : null,
                    porter.TableExporters.Count > 0 ? LocalizerPlural.Plural(L, porter.TableExporters.Count, "{0} table exporter", "{0} table exporters") : null,
                }.Where(part => part != null));
        }

        /// <summary>
        /// Picks a package and installs it after the user has confirmed it, because its code runs
        /// with the application's rights.
        /// </summary>
        private async Task ImportPackage()
        {
            var selected = await FilePicker.PickFilesAsync(new FilePickerOptions
            {
                Title = L["Import package…"],
                Filter = $"{L["Porter package"]}|*.omxporter",
            });

            // A cancelled picker yields no path and ends the import; only the first selected file
            // is used.
            if (selected.FirstOrDefault() is not { } path)
            {
                return;
            }

            try
            {
                var info = PorterPackage.Read(path);
                // Only an installed package with the same id counts as replaced; a shipped or
                // folder porter with that id does not add the note.
                var replaces = Porters.Porters.Any(porter => porter.Id == info.Id && porter.Source == PorterSource.Package);
                // A missing version becomes an empty string and a missing author the localized
                // "unknown author".
                var warning = L["\"{0}\" {1} by {2}: {3} source files, {4} libraries. Its code is compiled and run inside Zalralix with the same rights as the application itself. Only import packages whose code you trust.", info.Title, info.Version ?? "", info.Author ?? L["unknown author"].Value, info.SourceFiles, info.Libraries].Value;
                if (replaces)
                {
                    warning += " " + L["It replaces the package of the same id."].Value;
                }

                if (!await AlertService.ShowConfirm(L["Import porter package?"], warning, new AlertConfirmOptions
                {
                    ConfirmButton = L["Import"],
                    CancelButton = L["Cancel"],
                }))
                {
                    return;
                }

                // Reading and installing sit in one try block rather than in Guarded, so a package
                // that cannot be read also ends in an error alert.
                await Porters.InstallPackage(path);
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Not possible"], UserMessages.For(ex, L));
            }
        }

        private async Task Trust(LoadedPorter porter)
        {
            // Only after the user confirms is the porter's changed content trusted.
            if (!await AlertService.ShowConfirm(
                L["Trust this porter?"],
                L["The content of \"{0}\" changed since it was trusted. Its code runs inside Zalralix with the same rights as the application itself; trust it only if you know where the change comes from.", porter.Title],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Trust"],
                    CancelButton = L["Cancel"],
                }))
            {
                return;
            }

            await Guarded(() => Porters.Trust(porter));
        }

        private async Task ExportPackage(LoadedPorter porter)
        {
            // The suggested file name is the porter's id with the package extension.
            var path = await FilePicker.SaveFileAsync(new FileSaveOptions
            {
                Title = L["Export package…"],
                DefaultFileName = porter.Id + ".omxporter",
                Filter = $"{L["Porter package"]}|*.omxporter",
            });
            // A null path means the save dialog was cancelled.
            if (path == null)
            {
                return;
            }

            await Guarded(async () =>
            {
                // The success message appears only after Write returns without throwing; a failure
                // goes to Guarded's error alert instead.
                PorterPackage.Write(porter.Folder, path);
                await AlertService.ShowMessage(L["Export package…"], L["Exported to \"{0}\".", path]);
            });
        }

        private async Task Replace(LoadedPorter porter)
        {
            // When the service finds no holder to replace, the call returns without asking
            // anything.
            var replaced = Porters.ReplaceableHolder(porter);
            if (replaced == null)
            {
                return;
            }

            if (!await AlertService.ShowConfirm(
                L["Replace porter?"],
                L["\"{0}\" is loaded in place of \"{1}\" from {2}, which is removed from Zalralix. A folder stays on disk; an imported package is deleted from this profile.", porter.Title, replaced.Title, replaced.Folder],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Replace"],
                    CancelButton = L["Cancel"],
                }))
            {
                return;
            }

            await Guarded(() => Porters.Replace(porter));
        }

        private async Task Remove(LoadedPorter porter)
        {
            // Nothing is removed unless the user confirms; a failed removal is reported through
            // Guarded.
            if (!await AlertService.ShowConfirm(
                L["Remove porter package?"],
                L["\"{0}\" is removed from this profile; measurements imported with it stay in their tables.", porter.Title],
                new AlertConfirmOptions
                {
                    ConfirmButton = L["Remove"],
                    CancelButton = L["Cancel"],
                }))
            {
                return;
            }

            await Guarded(() => Porters.RemovePackage(porter));
        }
    }
}
