/*
 * Code-behind for a window that configures synthetic data, previews it and then generates it,
 * either as image or heightmap datasets or as device measurement series. Each setting change goes
 * through Change, which clears the last result and error and reruns RefreshPreview; a version
 * counter drops preview results that arrive late. The licence state is read at start and reread on
 * LicencesChanged, which Dispose unsubscribes. Generate builds a request from the fields and runs
 * the service on the thread pool, sending progress back through InvokeAsync. Its
 * CancellationTokenSource is shared with Cancel and Dispose.
 */
using CorUI.Controls;
using CorUI.Services;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;
using Zalralix.Services.Jobs;
using Zalralix.Services.SyntheticData;
using Jalsavo.DataVault.SyntheticData;
using Jalsavo.SeltaVex.Logger;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalralix.Pages
{
    public partial class SyntheticDataGenerator : ZalralixWindow, IDisposable
    {
        [Inject]
        private SyntheticDataService Synthetic { get; set; }
        [Inject]
        private ILicenceManagerService Licences { get; set; }
        [Inject]
        private IMeasurementService Measurements { get; set; }
        [Inject]
        private IFilePickerService FilePicker { get; set; }
        [Inject]
        private IExternalLinkService Links { get; set; }
        [Inject]
        private IIntentRunner Intents { get; set; }
        [Inject]
        private IStringLocalizer<Global> L { get; set; }

        public override int Width { get; set; } = 1180;
        public override int Height { get; set; } = 800;

        /// <summary>
        /// This identifier stands for the own selection: it is the first entry in ModuleChoices,
        /// and ModuleLabel shows "Own selection" for it because no module has it.
        /// </summary>
        private const string CustomModule = "";

        private bool _licensed;
        private bool _busy;
        private string _progress;
        private string _error;
        private SyntheticResult _result;
        /// <summary>
        /// This is non-null only while Generate runs, so Cancel and Dispose do nothing at other
        /// times.
        /// </summary>
        private CancellationTokenSource _generation;

        private SyntheticKind _kind;
        private string _dataset = SyntheticDatasets.OrangePeel.Name;
        private int _count = 20;
        private int _holdout = 5;
        private int _size = 128;
        /// <summary>
        /// One seed feeds both the dataset generation options and the device options in Request.
        /// </summary>
        private int _seed = 20261002;
        private bool _withoutSa;

        private string _module = "surface-brilliance";
        /// <summary>
        /// The case-insensitive comparer also makes the SetEquals check in ToggleGroup ignore case.
        /// </summary>
        private HashSet<string> _groups = new(SyntheticDeviceMeasurements.Modules[0].MetricGroups, StringComparer.OrdinalIgnoreCase);
        private int _readings = 60;
        private double _spread = 1.0;
        /// <summary>
        /// This holds a percentage; Request divides it by 100, so 5 becomes 0.05.
        /// </summary>
        private double _outlierPercent;
        private double _outlierSize = 5.0;
        private double _drift;
        private int _batchSize;
        private double _batchShift;

        private string _name = "Synthetic";
        private bool _asTables = true;
        private bool _asFiles;
        private string _folder;

        private IReadOnlyList<SyntheticPreview> _preview = Array.Empty<SyntheticPreview>();
        private IReadOnlyList<SyntheticReading> _series = Array.Empty<SyntheticReading>();
        private int _previewVersion;

        private SyntheticDataset Dataset => SyntheticDataService.DatasetOf(_dataset);
        private int MaxSamples => SyntheticDataService.MaxSamples(_size);

        /// <summary>
        /// Lowers the count and holdout so they fit the new size. For example, a count of 20 with a
        /// MaxSamples of 10 becomes 10, and the holdout is also capped at 500.
        /// </summary>
        private void SetSize(int size)
        {
            _size = size;
            _count = Math.Min(_count, MaxSamples);
            _holdout = Math.Min(_holdout, Math.Min(500, MaxSamples));
        }

        private IEnumerable<string> ModuleChoices =>
            new[] { CustomModule }.Concat(SyntheticDeviceMeasurements.Modules.Select(module => module.Identifier));

        private IReadOnlyList<SyntheticMetric> SelectedMetrics => SyntheticDeviceMeasurements.MetricsFor(_groups);

        /// <summary>
        /// Generation needs a licence and no run in progress. It also needs at least one output:
        /// tables, or files with a folder set. For the device kind, at least one metric must be
        /// selected.
        /// </summary>
        private bool CanGenerate => _licensed && !_busy
            && (_asTables || (_asFiles && !string.IsNullOrWhiteSpace(_folder)))
            && (_kind != SyntheticKind.Device || SelectedMetrics.Count > 0);

        protected override async Task OnInitializedAsync()
        {
            Title = L["Synthetic data generator"];
            Licences.LicencesChanged += OnLicencesChanged;
            _licensed = await Synthetic.IsLicensed();
            await RefreshPreview();
        }

        public void Dispose()
        {
            Licences.LicencesChanged -= OnLicencesChanged;
            // Cancels a run that is still going; the finally block in Generate disposes the
            // source.
            _generation?.Cancel();
        }

        /// <summary>
        /// InvokeAsync moves the licence check and the re-render onto the component's dispatcher.
        /// </summary>
        private void OnLicencesChanged(object sender, EventArgs e) =>
            InvokeAsync(async () =>
            {
                _licensed = await Synthetic.IsLicensed();
                StateHasChanged();
            });

        /// <summary>
        /// Both option sets are built whatever the kind. Name is trimmed and falls back to
        /// "Synthetic" when blank, while the device options get the raw _name. Folder is passed
        /// only when file output is on.
        /// </summary>
        private SyntheticRequest Request() => new()
        {
            Kind = _kind,
            Dataset = _dataset,
            Generation = new GenerationOptions(_count, _holdout, _size, _seed, _withoutSa),
            Device = new SyntheticDeviceOptions(_groups.ToList(), _readings, _seed, _spread,
                new SyntheticDeviations(_outlierPercent / 100.0, _outlierSize, _drift, _batchSize, _batchShift),
                _name, "SYNTH0001", 128),
            Name = string.IsNullOrWhiteSpace(_name) ? "Synthetic" : _name.Trim(),
            AsTables = _asTables,
            Folder = _asFiles ? _folder : null
        };

        //Every setting invalidates the result and refreshes the preview. The version keeps
        //slow earlier refreshes from overwriting newer ones.
        private async Task Change(Action change)
        {
            change();
            _result = null;
            _error = null;
            await RefreshPreview();
        }

        private async Task RefreshPreview()
        {
            // Each call takes a new number. If change A gets 3 and change B gets 4, then when A
            // finishes late, _previewVersion is 4 and A's result is dropped.
            var version = ++_previewVersion;
            try
            {
                var request = Request();
                var preview = await Synthetic.Preview(request, 12);
                // Device series are built on the thread pool. Other kinds get an empty list, so
                // any old series is replaced.
                var series = request.Kind == SyntheticKind.Device
                    ? await Task.Run(() => SyntheticDeviceMeasurements.Generate(request.Device))
                    : new List<SyntheticReading>();
                if (version == _previewVersion)
                {
                    _preview = preview;
                    _series = series;
                }
            }
            catch (Exception error)
            {
                // Failures are shown through _error rather than thrown, and the previous preview
                // stays in place.
                _error = error.Message;
            }
            StateHasChanged();
        }

        //Choosing a module selects its metric groups; toggling a group afterwards switches
        //to the module with exactly these groups, or to the own selection.
        private Task SetModule(string identifier) => Change(() =>
        {
            // A null identifier means the own selection. When no module matches, _groups stays as
            // it is, so the current groups are kept.
            _module = identifier ?? CustomModule;
            var module = SyntheticDeviceMeasurements.Modules.FirstOrDefault(m => m.Identifier == _module);
            if (module is not null)
                _groups = new HashSet<string>(module.MetricGroups, StringComparer.OrdinalIgnoreCase);
        });

        private Task ToggleGroup(string group) => Change(() =>
        {
            // Remove returns false when the group is absent, so the same call both removes and
            // adds.
            if (!_groups.Remove(group))
                _groups.Add(group);
            // Picks the module whose groups equal the selection, ignoring order and case;
            // otherwise the selection becomes the own selection.
            _module = SyntheticDeviceMeasurements.Modules
                .FirstOrDefault(m => m.MetricGroups.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(_groups))
                ?.Identifier ?? CustomModule;
        });

        private async Task PickFolder()
        {
            var picked = await FilePicker.PickFolderAsync(new FolderPickerOptions
            {
                Title = L["Folder for the files"]
            });
            // A null result leaves the folder and file output as they were; a chosen folder also
            // turns on file output.
            if (picked is not null)
            {
                _folder = picked;
                _asFiles = true;
            }
        }

        private async Task Generate()
        {
            if (!CanGenerate) return;
            _busy = true;
            _error = null;
            _result = null;
            _progress = L["Generating…"];
            // The source is created before the re-render so a cancel action can reach it straight
            // away.
            _generation = new CancellationTokenSource();
            StateHasChanged();
            try
            {
                // Progress callbacks are sent through InvokeAsync so that updating the field and
                // re-rendering happen on the component's dispatcher.
                var progress = new Progress<string>(line => InvokeAsync(() =>
                {
                    _progress = line;
                    StateHasChanged();
                }));
                var request = Request();
                var token = _generation.Token;
                // The token also goes to Task.Run, so a cancel before the work starts still ends
                // in OperationCanceledException.
                _result = await Task.Run(() => Synthetic.Generate(request, progress, token), token);
                _progress = null;
            }
            catch (OperationCanceledException)
            {
                // After a cancel, "Cancelled." stays visible instead of the progress line being
                // cleared.
                _progress = L["Cancelled."];
            }
            catch (Exception error)
            {
                RLog.Warning("Synthetic data generation failed: {Message}", error.Message);
                // The raw message goes to the log, while the user sees the text from UserMessages.
                _error = UserMessages.For(error, L);
                _progress = null;
            }
            finally
            {
                _busy = false;
                _generation.Dispose();
                // Clearing the field makes any later Cancel or Dispose call do nothing.
                _generation = null;
            }
        }

        private void Cancel() => _generation?.Cancel();

        private Task OpenTable(SyntheticTable table) =>
            Measurements.OpenMeasurement(table.BundleId, table.Name, null);

        /// <summary>
        /// The local folder path becomes a file URI through Uri.AbsoluteUri, and only when the
        /// result has a folder.
        /// </summary>
        private Task OpenFolder() => _result?.Folder is not null
            ? Links.OpenAsync(new Uri(_result.Folder).AbsoluteUri)
            : Task.CompletedTask;

        private Task OpenLicenceManager() =>
            Intents.RunAsync(new Navigate("licence-manager"), IntentStart.User("app"));

        private string ModuleLabel(string identifier) =>
            SyntheticDeviceMeasurements.Modules.FirstOrDefault(module => module.Identifier == identifier)?.Title
            ?? L["Own selection"];

        //The dataset names are fixed in the data library, so their labels are kept here
        //as localizable strings.
        private string DatasetLabel(string name) => name switch
        {
            "orange-peel" => L["Orange peel (heightmap: fine, medium, coarse)"],
            "defects" => L["Defects (heightmap: ok, crater, scratch)"],
            "amplitude" => L["Amplitude only (heightmap: low, high)"],
            "sparkle" => L["Sparkle (surface image: solid, fine, coarse)"],
            "roughness" => L["Structure and roughness (heightmap with Sa)"],
            _ => name ?? ""
        };

        private static string ImageSource(byte[] png) => ImageMime.DataUri(png);

        /// <summary>
        /// Uses the user's culture, so 3.14159 with 2 decimals gives "3.14", or "3,14" where a
        /// comma is the decimal separator.
        /// </summary>
        private static string Number(double value, int decimals) =>
            value.ToString("F" + decimals, CultureInfo.CurrentCulture);

        /// <summary>
        /// Readings that lack the metric are skipped rather than counted as zero.
        /// </summary>
        private static IReadOnlyList<double> SeriesOf(IReadOnlyList<SyntheticReading> series, string metricId) =>
            series.Where(reading => reading.Values.ContainsKey(metricId)).Select(reading => reading.Values[metricId]).ToList();

        /// <summary>
        /// Commas are turned into dots and the text is parsed with the invariant culture, so "1,5"
        /// and "1.5" both give 1.5. Null or text that cannot be parsed returns the fallback.
        /// </summary>
        private static double ParseDouble(object value, double fallback) =>
            double.TryParse(value?.ToString()?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
                ? result : fallback;

        /// <summary>
        /// Parsed values are clamped, so "900" with a max of 500 gives 500. Text that cannot be
        /// parsed returns the fallback without clamping.
        /// </summary>
        private static int ParseInt(object value, int fallback, int min, int max) =>
            int.TryParse(value?.ToString(), out var result) ? Math.Clamp(result, min, max) : fallback;
    }
}
