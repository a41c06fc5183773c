/*
 * Opens measurement windows and remembers, for each measurement bundle id, the display
 * configuration to use with it. Import first passes the tuples to the measurement service, which
 * returns the new bundle id. Open takes an id that already exists. Both store the config before
 * the window opens, so GetConfigFor can return it. Entries stay in memory until
 * UnregisterMeasurementBundle removes them.
 */
using CorUI;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services;

public record ZalralixBridgeConfig(
    bool ShowHomeButton,
    bool ShowAiChat,
    string[] MetricIds);

public class ZalralixBridgeService
{
    private IMeasurementService _measurementService;
    private readonly Dictionary<string, ZalralixBridgeConfig> _configurations;

    public ZalralixBridgeService(IMeasurementService measurementService, IZalralixEventReceiverService zalralixEventReceiverService)
    {
        _measurementService = measurementService;
        _configurations = [];
    }

    public async Task Import(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        string title, string bundleTitle, string[] metricIds, ZalralixBridgeConfig config, Action<double> progressCallback)
    {
        // The import cannot be cancelled. Progress is reported only through the callback.
        var measurementBundleId = await _measurementService.ImportMeasurementComponentMetaTuples(
            metaTuples, bundleTitle, CancellationToken.None, progressCallback);

        // The config is recorded before the window opens. An id that is already present has its
        // earlier config overwritten.
        _configurations[measurementBundleId] = config;

        await CorWindow.Open<Pages.Measurement>(page =>
        {
            page.BundleId = measurementBundleId;
            page.Title = title;
        });
    }

    public async Task Open(string bundleId, string title, ZalralixBridgeConfig config)
    {
        _configurations[bundleId] = config;

        await CorWindow.Open<Pages.Measurement>(page =>
        {
            page.BundleId = bundleId;
            page.Title = title;
        });
    }

    public ZalralixBridgeConfig? GetConfigFor(string measurementBundleId)
    {
        return _configurations.GetValueOrDefault(measurementBundleId);
    }

    public void UnregisterMeasurementBundle(string measurementBundleId)
    {
        _configurations.Remove(measurementBundleId);
    }
}
