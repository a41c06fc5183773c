/*
 * Turns a tool call into a SyntheticRequest for SyntheticDataService, which writes either an AI
 * Lab dataset or device readings as tables and/or files. The handler's CheckAsync tests, in order,
 * the licence, the kind, a named dataset and the folder path, and returns only the first unmet
 * prerequisite. RunAsync builds the request with ToRequest, passes the context's cancellation
 * token and copies the created tables, the count and any folder into context.Output. The record
 * also reports, through IOverwritingIntent, which existing file a run into Folder would replace.
 */
using Zalralix.Services.SyntheticData;
using Jalsavo.DataVault.SyntheticData;

namespace Zalralix.Services.Intents.SyntheticData;

/// <summary>Generates synthetic measurements with a known answer.</summary>
[Intent("generate_synthetic_data", "Generate synthetic data", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Generates measurements with a known answer, as tables in the open database and/or as files. " + "kind \"dataset\": an AI Lab dataset\n" + "(orange-peel, defects, amplitude, sparkle, roughness) with one table per class (class as table default label) and test tables;\n" + "kind \"device\": Aesthetix readings for metric groups (e.g. Gloss, Haze, Sharpness, Waviness, Surface, Roughness) with optional\n" + "outliers (share, size in spreads), drift (spreads per reading) and batch jumps (batch size, shift in spreads). Needs the\n" + "\"Zalralix Synthetic Data\" licence. Returns the created tables.")]
public sealed record GenerateSyntheticData(
    [property: Description("\"dataset\" or \"device\".")] string Kind,
    [property: Description("Table name, or table prefix for a dataset.")] string Name = "Synthetic",
    [property: Description("For a dataset: its name.")] string? Dataset = null,
    [property: Description("For a device: metric groups, e.g. [\"Gloss\", \"Haze\"].")] IReadOnlyList<string>? MetricGroups = null,
    [property: Description("Samples per class (dataset) or readings (device).")] int Count = 20,
    [property: Description("For a dataset: test samples per class.")] int HoldoutCount = 5,
    [property: Description("Random seed; the same seed gives the same data.")] int Seed = 20261002,
    [property: Description("For a device: multiplier of the normal spread.")] double SpreadFactor = 1.0,
    [property: Description("For a device: share of outliers, 0..1.")] double OutlierShare = 0.0,
    [property: Description("For a device: outlier size in spreads.")] double OutlierSize = 5.0,
    [property: Description("For a device: drift in spreads per reading.")] double DriftPerReading = 0.0,
    [property: Description("For a device: readings per batch, 0 = one batch.")] int BatchSize = 0,
    [property: Description("For a device: batch shift in spreads.")] double BatchShift = 0.0,
    [property: Description("Write into tables of the open database.")] bool AsTables = true,
    [property: Description("Optional full path of a folder for the files; files of an earlier run there are replaced.")] string? Folder = null) : IIntent, IOverwritingIntent
{
    // Null when Folder is null or blank; otherwise the marker file of the run: for Kind "device"
    // (any letter case), Folder "C:\out" gives "C:\out\truth.csv", and for a dataset with Dataset
    // null it gives "C:\out\<OrangePeel name>\features.csv".
    string? IOverwritingIntent.OverwriteTarget => string.IsNullOrWhiteSpace(Folder) ? null
        : string.Equals(Kind, "device", StringComparison.OrdinalIgnoreCase) ? Path.Combine(Folder, "truth.csv")
        : Path.Combine(Folder, Dataset ?? SyntheticDatasets.OrangePeel.Name, "features.csv");

    /// <summary>This call as the service's request.</summary>
    public SyntheticRequest ToRequest() => new()
    {
        Kind = string.Equals(Kind, "device", StringComparison.OrdinalIgnoreCase) ? SyntheticKind.Device : SyntheticKind.Dataset,
        Name = Name,
        Dataset = Dataset ?? SyntheticDatasets.OrangePeel.Name,
        Generation = new GenerationOptions(Count, HoldoutCount, 256, Seed, WithoutSa: false),
        Device = new SyntheticDeviceOptions(MetricGroups ?? ["Gloss"], Count, Seed, SpreadFactor,
            new SyntheticDeviations(OutlierShare, OutlierSize, DriftPerReading, BatchSize, BatchShift),
            "synthetic", "SYNTH0001", 128),
        AsTables = AsTables,
        Folder = Folder,
    };
}

/// <summary>
/// <see cref="GenerateSyntheticData"/>: the needed licence and, for a dataset, a dataset that
/// exists.
/// </summary>
public sealed class GenerateSyntheticDataHandler(SyntheticDataService synthetic) : IntentHandler<GenerateSyntheticData>
{
    /// <inheritdoc />
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        GenerateSyntheticData intent,
        IntentContext context)
    {
        // The licence is checked first, and the unmet prerequisite carries a Navigate to
        // "licence-manager" so the caller can be sent to the licence manager.
        if (!await synthetic.IsLicensed())
        {
            return
            [
                Prerequisite.Unmet("licence",
                    "The synthetic data generator needs the \"Zalralix Synthetic Data\" licence.",
                    new Navigation.Navigate("licence-manager")),
            ];
        }
        // An exact, case-sensitive match, so "Device" or "DATASET" is refused here with the kind
        // message.
        if (intent.Kind is not ("dataset" or "device"))
        {
            return [Prerequisite.Unmet("kind", "kind must be \"dataset\" or \"device\".")];
        }
        // Only a dataset that was actually named is checked; a null Dataset is not an error
        // because ToRequest falls back to the OrangePeel dataset. Names are compared with ordinal
        // string equality against SyntheticDataService.Datasets.
        if (intent.Kind == "dataset" && intent.Dataset is not null
            && SyntheticDataService.Datasets.All(dataset => dataset.Name != intent.Dataset))
        {
            // The message lists every known dataset name so the caller can retry with a valid one.
            return [Prerequisite.Unmet("dataset", $"There is no dataset '{intent.Dataset}'. Known: {string.Join(", ", SyntheticDataService.Datasets.Select(dataset => dataset.Name))}.")];
        }
        // A relative folder such as "out" is refused, since Path.IsPathFullyQualified needs a
        // rooted path like "C:\out".
        if (intent.Folder is not null && !Path.IsPathFullyQualified(intent.Folder))
        {
            return [Prerequisite.Unmet("folder", $"folder must be a full path; '{intent.Folder}' is not.")];
        }
        return [Prerequisite.Met("request")];
    }

    /// <inheritdoc />
    protected override async Task RunAsync(GenerateSyntheticData intent, IntentContext context)
    {
        // ToRequest maps the intent's loose fields onto the service's request; generation honours
        // cancellation from the context.
        var result = await synthetic.Generate(intent.ToRequest(), cancellationToken: context.CancellationToken);
        // Each created table becomes a small anonymous object of BundleId, Name and Count; ToList
        // materialises it before it is stored in the output.
        context.Output["tables"] = result.Tables.Select(table => new { table.BundleId, table.Name, table.Count }).ToList();
        context.Output["count"] = result.Count;
        // The service returns a folder only when files were written, so the "folder" key is absent
        // for a tables-only run.
        if (result.Folder is not null)
        {
            context.Output["folder"] = result.Folder;
        }
    }
}
