/*
 * Turns generic device commands and route calls into calls on a harvest service for one instrument
 * connection. Configure must succeed first: it resolves and creates the harvest folder, then takes
 * the service for that folder. Until then Execute and the route methods throw a connection error
 * and Status returns null. The serial number is read through the supplied delegate on every call,
 * not cached. Parameters arrive as loosely typed key/value pairs. Private readers find them
 * case-insensitively, coerce their values and reject bad input as BadRequest. Service and
 * instrument failures become DeviceCommunicationException with a TAMS error number and category;
 * Configure alone throws DeviceConnectException.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Tams.Business.Errors;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Tams.Business.Tams;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The "harvest" command family of a TAMS connection: the same operations through the manager
/// (<see cref="Execute"/>, <see cref="Offers"/>) or through the native routes.
/// </summary>
public sealed class TamsHarvestCommands(
  Func<string?> serialNumber,
  string deviceClass = "tams",
  bool offersBatchDeletion = true
  )
  {
  /// <summary>Starts a harvest of closed measurements.</summary>
  public const string HarvestCommand = "harvest";

  /// <summary>Stops a running harvest.</summary>
  public const string CancelHarvestCommand = "cancel-harvest";

  /// <summary>Deletes one confirmed batch from the instrument.</summary>
  public const string DeleteBatchCommand = "delete-batch";

  /// <summary>Where the harvested files are written.</summary>
  public const string HarvestDirectoryParameter = "harvestDirectory";

  /// <summary>
  /// Parameter keys; Value matches them case-insensitively, so "Level" and "LEVEL" also reach
  /// these.
  /// </summary>
  public const string LevelParameter = "level";
  public const string AddressParameter = "address";
  public const string PreferWiredParameter = "preferWired";
  public const string ParallelDownloadsParameter = "parallelDownloads";
  public const string BatchParameter = "batch";
  public const string ConfirmParameter = "confirm";
  public const string OutputParameter = "output";
  public const string MeasIdsParameter = "measIds";
  public const string HoldingsParameter = "holdings";
  public const string RedownloadParameter = "redownload";

  /// <summary>
  /// Null until Configure succeeds; Execute, Status and every route method test this field or go
  /// through Connected before touching the service.
  /// </summary>
  private ITamsHarvestService? _service;

  /// <summary>
  /// Where the harvested measurement files belong, or null before anything has been configured.
  /// Fixed when the connection is configured.
  /// </summary>
  public string? HarvestDirectory
    {
    get;
    private set;
    }

  /// <summary>
  /// The most recent harvest of this instrument's connection, or null when there has never been
  /// one or the connection is not configured.
  /// </summary>
  public HarvestJobSnapshot? Status
    {
    get
      {
      // The pattern both rejects a null serial and captures it, so the delegate is called only
      // once here.
      if (_service is null || serialNumber() is not { } serial)
        {
        return null;
        }

      return _service.GetLatestJob(serial);
      }
    }

  /// <summary>
  /// What the most recent batch deletion reported, including whatever the instrument refused to
  /// give up: a rejection arrives as an error, and this is where the refusal still has to be
  /// visible, because a message alone cannot say what was removed and what stayed. Observation,
  /// like <see cref="Status"/>.
  /// </summary>
  public TamsBatchDeletionResult? LastBatchDeletion
    {
    get;
    private set;
    }

  /// <summary>True for a command of the harvest family.</summary>
  public static bool Handles(string commandKey) => string.Equals(commandKey, HarvestCommand, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(commandKey, CancelHarvestCommand, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(commandKey, DeleteBatchCommand, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// True when this connection offers the command, which always takes the class into account: both
  /// the definitions and execution route through here, so a class that cannot delete refuses the
  /// command before it reaches the instrument.
  /// </summary>
  public bool Offers(string commandKey) => Handles(commandKey)
                                           && (offersBatchDeletion || !string.Equals(commandKey, DeleteBatchCommand, StringComparison.OrdinalIgnoreCase));

  /// <summary>Reads and validates the target folder before a connection uses it.</summary>
  public void Configure(IEnumerable<DeviceOperationParameter> connectParameters, string? devicesDataDirectory)
    {
    // GetString turns a blank or whitespace-only value into null, so an empty "harvestDirectory"
    // falls back to the default folder rather than failing the absolute-path check.
    var requested = GetString(connectParameters, HarvestDirectoryParameter);
    string directory;
    if (requested is null)
      {
      directory = TamsHarvestRuntime.DefaultDirectory(devicesDataDirectory, deviceClass);
      }
    else
      {
      // A relative path would resolve against the process working directory, so it is refused
      // rather than guessed.
      if (!Path.IsPathFullyQualified(requested))
        {
        throw new DeviceConnectException(
          ErrorHelpers.ExtractErrorNumber(ErrorCodes.E83TamsRequestInvalid),
          $"\"{HarvestDirectoryParameter}\" must be an absolute folder path, e.g. C:\\Data\\TAMS. Got \"{requested}\".",
          ExceptionCategory.BadRequest);
        }

      directory = requested;
      }

    // CreateDirectory does nothing when the folder exists; calling it here surfaces bad paths and
    // missing permissions at connect time, not in the middle of a harvest. Exception types outside
    // the filter propagate unchanged.
    try
      {
      Directory.CreateDirectory(directory);
      }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
      {
      throw new DeviceConnectException(
        ErrorHelpers.ExtractErrorNumber(ErrorCodes.E83TamsRequestInvalid),
        $"The harvest folder \"{directory}\" cannot be created: {ex.Message}",
        ExceptionCategory.BadRequest);
      }

    // Both assignments come after every check, so a failed Configure leaves any earlier directory
    // and service in place. The full path is taken because the default folder is built from an
    // argument that may itself be relative.
    HarvestDirectory = Path.GetFullPath(directory);
    _service = TamsHarvestRuntime.ServiceFor(HarvestDirectory);
    }

  /// <summary>The definitions this connection offers.</summary>
  public IEnumerable<DeviceCommandDefinition> Definitions() => AllDefinitions().Where(definition => Offers(definition.Identifier));

  /// <summary>
  /// A new list is built on each call; Definitions filters it through Offers, so "delete-batch" is
  /// absent when the class cannot delete.
  /// </summary>
  private IEnumerable<DeviceCommandDefinition> AllDefinitions() =>
  [
    new DeviceCommandDefinition
    {
    Identifier = HarvestCommand,
    Title = "Harvest measurement data",
    Category = HarvestCommand,
    Parameters =
      [
      new DeviceOperationParameterDefinition
        {
        // The defaults named in these descriptions are the fallbacks applied in StartHarvest,
        // ParseLevel and ParseOutput (maps, preferWired true, 4 downloads, disk); a changed
        // default has to change in both places.
        Key = LevelParameter,
        Type = DeviceOperationParameterTypes.Text,
        Description =
          "What to fetch per measurement: rows, maps (default), mapsSurface, or full (every file; needed before a batch can be deleted).",
        },
      new DeviceOperationParameterDefinition
        {
        Key = AddressParameter,
        Type = DeviceOperationParameterTypes.Text,
        Description = "Instrument address, e.g. 192.168.1.50. Default: the instrument's network name (<serial>.local).",
        },
      new DeviceOperationParameterDefinition
        {
        Key = PreferWiredParameter,
        Type = DeviceOperationParameterTypes.Boolean,
        Description = "Move the transfer to the instrument's wired address when it reports one. Default true.",
        },
      new DeviceOperationParameterDefinition
        {
        Key = ParallelDownloadsParameter,
        Type = DeviceOperationParameterTypes.WholeNumber,
        Description = "Files fetched at the same time, 1 to 8. Default 4.",
        },
      new DeviceOperationParameterDefinition
        {
        Key = OutputParameter,
        Type = DeviceOperationParameterTypes.Text,
        Description =
          "disk (default): one .rae per measurement in the harvest folder. stream: nothing is written; read GET /v1/devices/{id}/harvest/events " +
          "and fetch each announced measurement from /v1/devices/{id}/harvest/deliveries/{measId}.",
        },
      new DeviceOperationParameterDefinition
        {
        Key = MeasIdsParameter,
        Type = DeviceOperationParameterTypes.Text,
        Description = "Only these measurements: a JSON array of meas_ids, or one comma-separated string. Default: every closed measurement. Ids from GET /v1/devices/{id}/harvest/batches.",
        },
      new DeviceOperationParameterDefinition
        {
        Key = HoldingsParameter,
        Type = DeviceOperationParameterTypes.Text,
        Description =
          "What the consumer already holds: a JSON object of meas_id to level, e.g. {\"RTS...SCAN\": \"maps\"}. " +
          "Held at the requested level or higher: skipped; held lower: an upgrade " +
          "(stream output: only the files the level adds).",
        },
      new DeviceOperationParameterDefinition
        {
        Key = RedownloadParameter,
        Type = DeviceOperationParameterTypes.Boolean,
        Description = "Stream output, for a repair: fetch complete measurements, including those held at the requested level or lower. Default false.",
        },
      ],
    },
    new DeviceCommandDefinition
      {
      Identifier = CancelHarvestCommand,
      Title = "Cancel the running harvest",
      Category = HarvestCommand,
      Parameters = [],
      },
    new DeviceCommandDefinition
      {
      Identifier = DeleteBatchCommand,
      Title = "Delete a batch from the instrument",
      Category = HarvestCommand,
      Parameters =
        [
        new DeviceOperationParameterDefinition
          {
          // DeleteBatch itself checks only that this is 1 or more and that confirm is true; the
          // level and read-and-delete conditions are left to the service.
          Key = BatchParameter,
          Type = DeviceOperationParameterTypes.WholeNumber,
          Description = "Batch number as the instrument currently shows it. Refused unless this PC holds all of the batch at level full and the instrument is in read-and-delete mode.",
          },
        new DeviceOperationParameterDefinition
          {
          Key = ConfirmParameter,
          Type = DeviceOperationParameterTypes.Boolean,
          Description = "Must be true: the batch is removed from the instrument for good.",
          },
        new DeviceOperationParameterDefinition
          {
          Key = AddressParameter,
          Type = DeviceOperationParameterTypes.Text,
          Description = "Instrument address. Default: the instrument's network name (<serial>.local).",
          },
        ],
      },
  ];

  /// <summary>Runs a harvest command. Throws a <see cref="DeviceCommunicationException"/> with a TAMS code on failure.</summary>
  public async Task Execute(string commandKey, IReadOnlyList<DeviceOperationParameter> parameters)
    {
    // These checks run before the key is dispatched, so on an unconfigured connection even an
    // unknown command key reports "not connected" instead of "not a harvest command".
    var service = _service ?? throw Error(ErrorCodes.E83TamsRequestInvalid, "The instrument is not connected, so no harvest folder is configured.", ExceptionCategory.Connection);
    var serial = serialNumber() ?? throw Error(ErrorCodes.E83TamsRequestInvalid, "The instrument has no serial number.", ExceptionCategory.Connection);

    // Key comparisons are case-insensitive, matching Handles and Offers.
    if (string.Equals(commandKey, HarvestCommand, StringComparison.OrdinalIgnoreCase))
      {
      StartHarvest(service, serial, parameters);
      return;
      }

    if (string.Equals(commandKey, CancelHarvestCommand, StringComparison.OrdinalIgnoreCase))
      {
      // Cancelling needs the running job's identifier; with no running job nothing is cancelled
      // and NotFound is thrown.
      var running = service.GetRunningJob(serial)
                    ?? throw Error(ErrorCodes.E85TamsHarvestNotRunning, $"No harvest of instrument {serial} is running.", ExceptionCategory.NotFound);
      service.CancelJob(running.Identifier);
      return;
      }

    if (string.Equals(commandKey, DeleteBatchCommand, StringComparison.OrdinalIgnoreCase))
      {
      // Execute can be reached without Offers having been asked, so the class restriction is
      // checked again here.
      if (!offersBatchDeletion)
        {
        throw Error(ErrorCodes.E83TamsRequestInvalid, $"Instrument {serial} does not offer batch deletion.", ExceptionCategory.NotFound);
        }

      await DeleteBatch(service, serial, parameters);
      return;
      }

    throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{commandKey}\" is not a harvest command.", ExceptionCategory.NotFound);
    }

  private static void StartHarvest(ITamsHarvestService service, string serial, IReadOnlyList<DeviceOperationParameter> parameters)
    {
    // An absent value means 4; an explicit 0 or 9 is refused, it is not clamped.
    var parallel = GetInt(parameters, ParallelDownloadsParameter) ?? 4;
    if (parallel is < 1 or > 8)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{ParallelDownloadsParameter}\" must be 1 to 8. Got {parallel}.", ExceptionCategory.BadRequest);
      }

    // The request is built outside the try, so parameter errors thrown by the readers and parsers
    // reach the caller as they are and are not rewrapped by the catches below.
    var request = new HarvestRequest
      {
      Address = GetString(parameters, AddressParameter) ?? DefaultAddress(serial),
      Serial = serial,
      Level = ParseLevel(GetString(parameters, LevelParameter)),
      PreferWired = GetBool(parameters, PreferWiredParameter) ?? true,
      ParallelDownloads = parallel,
      Output = ParseOutput(GetString(parameters, OutputParameter)),
      MeasIds = GetMeasIds(parameters),
      Holdings = GetHoldings(parameters),
      Redownload = GetBool(parameters, RedownloadParameter) ?? false,
      };
    try
      {
      service.StartHarvest(request);
      }
    catch (TamsHarvestConflictException conflict)
      {
      // A harvest that is already running becomes E84 with category Connection; the service's
      // message is kept.
      throw Error(ErrorCodes.E84TamsHarvestAlreadyRunning, conflict.Message, ExceptionCategory.Connection, conflict);
      }
    catch (ArgumentException ex)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, ex.Message, ExceptionCategory.BadRequest, ex);
      }
    catch (TamsInstrumentException ex)
      {
      throw FromInstrument(ex);
      }
    }

  private async Task DeleteBatch(ITamsHarvestService service, string serial, IReadOnlyList<DeviceOperationParameter> parameters)
    {
    // A missing batch and a batch of 0 or less share one error: the pattern fails on null, and the
    // second test catches 0 and negatives.
    if (GetInt(parameters, BatchParameter) is not { } batch || batch <= 0)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{BatchParameter}\" must be a batch number of 1 or more.", ExceptionCategory.BadRequest);
      }

    // An absent confirm counts as false; a value that is not a boolean has already thrown in
    // GetBool.
    var confirmed = GetBool(parameters, ConfirmParameter) ?? false;
    if (!confirmed)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, "Deleting a batch removes it from the instrument for good. Set \"confirm\" to true to go ahead.", ExceptionCategory.BadRequest);
      }

    TamsBatchDeletionResult deletion;
    try
      {
      // CancellationToken.None: once started, the deletion cannot be cancelled from this class.
      deletion = await service.DeleteBatch(new TamsBatchDeletionRequest
        {
        Address = GetString(parameters, AddressParameter) ?? DefaultAddress(serial),
        Serial = serial,
        Batch = batch,
        }, CancellationToken.None);
      }
    catch (ArgumentException ex)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, ex.Message, ExceptionCategory.BadRequest, ex);
      }
    catch (TamsInstrumentException ex)
      {
      throw FromInstrument(ex);
      }

    // Stored before the Deleted test, so a refused deletion is still observable here after the
    // error below is thrown; when the service throws, the earlier result stays.
    LastBatchDeletion = deletion;
    if (!deletion.Deleted)
      {
      // Only the first five missing ids go into the message. With seven missing ids a, b, c, d, e,
      // f, g it ends " Missing: a, b, c, d, e, ...."; with none nothing is appended.
      var also = deletion.Missing.Count == 0
        ? ""
        : " Missing: " + string.Join(", ", deletion.Missing.Take(5)) + (deletion.Missing.Count > 5 ? ", ..." : "") + ".";
      throw Error(ErrorCodes.E90TamsBatchDeletionRefused, deletion.Message + also, ExceptionCategory.Connection);
      }
    }

  /// <summary>Proves an address is this instrument and finds out what it offers, for the routes.</summary>
  public async Task<TamsDeviceInfo> CheckInstrument(string? address, CancellationToken cancellationToken)
    {
    // Connected throws the not-connected or no-serial error before any network call is made.
    var (service, serial) = Connected();
    TamsInstrumentInfo info;
    try
      {
      info = await service.ProbeInstrument(address ?? DefaultAddress(serial), cancellationToken);
      }
    catch (TamsInstrumentException ex)
      {
      throw FromInstrument(ex);
      }

    // The service only probes the address, so a reachable instrument with a different serial is
    // rejected here, ignoring case; the message names the address that answered.
    if (!string.Equals(info.Device.Serial, serial, StringComparison.OrdinalIgnoreCase))
      {
      throw Error(ErrorCodes.E87TamsInstrumentSerialMismatch, $"The instrument at {info.Address} reports serial {info.Device.Serial}, not {serial}.", ExceptionCategory.Connection);
      }

    return info.Device;
    }

  /// <summary>The batches the instrument keeps, read live, for the routes.</summary>
  public async Task<TamsHarvestBatchList> ListBatches(string? address, CancellationToken cancellationToken)
    {
    var (service, serial) = Connected();
    try
      {
      // A null address falls back to "<serial>.local", as in the commands; argument and instrument
      // failures map to the same codes as in Execute.
      return await service.ListBatches(address ?? DefaultAddress(serial), serial, cancellationToken);
      }
    catch (ArgumentException ex)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, ex.Message, ExceptionCategory.BadRequest, ex);
      }
    catch (TamsInstrumentException ex)
      {
      throw FromInstrument(ex);
      }
    }

  /// <summary>How the file link came up, for the routes: what the requested address said, and where the files moved to.</summary>
  public async Task<TamsLinkProbe> ProbeLink(string? address, bool preferWired, CancellationToken cancellationToken)
    {
    var (service, serial) = Connected();
    try
      {
      // Same address fallback and error mapping as ListBatches; preferWired is handed on
      // unchanged.
      return await service.ProbeLink(address ?? DefaultAddress(serial), serial, preferWired, cancellationToken);
      }
    catch (ArgumentException ex)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, ex.Message, ExceptionCategory.BadRequest, ex);
      }
    catch (TamsInstrumentException ex)
      {
      throw FromInstrument(ex);
      }
    }

  /// <summary>
  /// The streaming job a consumer may look at: the named one, or the instrument's latest. Over the
  /// native routes the id is optional, because there is a connection and it has a current harvest;
  /// an id that names nothing is an error, not a new harvest.
  /// </summary>
  public HarvestJobSnapshot FindStreamJob(string? jobId)
    {
    var (service, serial) = Connected();
    // An explicit id is looked up without regard to the serial, so the serial test below is what
    // keeps a consumer from reading another instrument's job through this connection; such a job
    // is reported as unknown.
    var job = jobId is null ? service.GetLatestJob(serial) : service.GetJob(jobId);
    if (job is null || !string.Equals(job.Request.Serial, serial, StringComparison.OrdinalIgnoreCase))
      {
      throw Error(
        ErrorCodes.E85TamsHarvestNotRunning,
        jobId is null
          ? $"Instrument {serial} has no harvest."
          : $"Harvest \"{jobId}\" of instrument {serial} is not known.",
        ExceptionCategory.NotFound);
      }

    // A disk harvest exists but has no events or deliveries, so it is refused with the same
    // not-running code and NotFound.
    if (job.Request.Output != HarvestOutput.Stream)
      {
      throw Error(
        ErrorCodes.E85TamsHarvestNotRunning,
        $"Harvest \"{job.Identifier}\" writes to disk; only a harvest started with output {HarvestOutput.Stream.ToString().ToLowerInvariant()} has events and deliveries.",
        ExceptionCategory.NotFound);
      }

    return job;
    }

  /// <summary>Subscribes to the harvest's events; the stream ends when the harvest reports its end.</summary>
  public IAsyncEnumerable<HarvestEvent> ReadEvents(string jobId, long afterId, CancellationToken cancellationToken)
    {
    // The job's owner and output are not checked here; only a null stream from the service becomes
    // an error.
    var service = Connected().Service;
    return service.ReadEvents(jobId, afterId, cancellationToken)
           ?? throw Error(ErrorCodes.E85TamsHarvestNotRunning, $"Harvest \"{jobId}\" has no event stream.", ExceptionCategory.NotFound);
    }

  /// <summary>The file of a delivered measurement, for the route that serves it.</summary>
  public HarvestDelivery GetDelivery(string jobId, string measId)
    {
    var service = Connected().Service;
    // A null from the service covers every case named in the message; this class does not tell
    // them apart.
    return service.GetDelivery(jobId, measId)
           ?? throw Error(
             ErrorCodes.E85TamsHarvestNotRunning,
             $"Measurement {measId} is not waiting in harvest \"{jobId}\": not announced yet, already confirmed, or dropped when the harvest ended.",
             ExceptionCategory.NotFound);
    }

  /// <summary>Forgets a delivered measurement, for the route that confirms one.</summary>
  public void ConfirmDelivery(string jobId, string measId)
    {
    var service = Connected().Service;
    // The service reports success as a boolean; false becomes NotFound, so confirming twice fails
    // the second time.
    if (!service.ConfirmDelivery(jobId, measId))
      {
      throw Error(
        ErrorCodes.E85TamsHarvestNotRunning,
        $"Measurement {measId} is not waiting in harvest \"{jobId}\": already confirmed, or dropped when the harvest ended.",
        ExceptionCategory.NotFound);
      }
    }

  /// <summary>
  /// The tuple elements are evaluated left to right, so an unconfigured connection reports that
  /// before a missing serial is looked at.
  /// </summary>
  private (ITamsHarvestService Service, string Serial) Connected() => (_service
                                                                       ?? throw Error(ErrorCodes.E83TamsRequestInvalid, "The instrument is not connected, so no harvest is configured.", ExceptionCategory.Connection),
                                                                      serialNumber()
                                                                      ?? throw Error(ErrorCodes.E83TamsRequestInvalid, "The instrument has no serial number.", ExceptionCategory.Connection));

  /// <summary>The network name an instrument announces itself under.</summary>
  private static string DefaultAddress(string serial) => serial + ".local";

  /// <summary>
  /// Used for the level parameter and for every holdings value, so both accept the same spellings.
  /// </summary>
  private static HarvestLevel ParseLevel(string? value)
    {
    if (value is null)
      {
      return HarvestLevel.Maps;
      }

    // Only letters are kept before lowercasing, so "Maps-Surface", "maps_surface" and "MAPS
    // SURFACE" all fold to "mapssurface". A value with no letters folds to "" and is refused.
    var folded = new string(value.Where(char.IsLetter).ToArray()).ToLowerInvariant();
    return folded switch
      {
      "rows" => HarvestLevel.Rows,
      "maps" => HarvestLevel.Maps,
      "mapssurface" => HarvestLevel.MapsSurface,
      "full" => HarvestLevel.Full,
      _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{value}\" is not a harvest level. Use rows, maps, mapsSurface or full.", ExceptionCategory.BadRequest),
      };
    }

  /// <summary>
  /// Only case is folded: "Stream" is accepted but "st-ream" is not. Surrounding spaces were
  /// already trimmed by GetString.
  /// </summary>
  private static HarvestOutput ParseOutput(string? value) => value?.ToLowerInvariant() switch
    {
    null or "disk" => HarvestOutput.Disk,
    "stream" => HarvestOutput.Stream,
    _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{value}\" is not a harvest output. Use {nameof(HarvestOutput.Disk).ToLowerInvariant()} or {nameof(HarvestOutput.Stream).ToLowerInvariant()}.", ExceptionCategory.BadRequest),
    };

  /// <summary>
  /// The measurement selection: null when the parameter is not there, so the connection's default
  /// (every closed measurement) applies.
  /// </summary>
  private static IReadOnlyList<string>? GetMeasIds(IEnumerable<DeviceOperationParameter> parameters)
    {
    // Three shapes are accepted: a string that starts with "[" after leading spaces is read as a
    // JSON array of strings, any other string is split on commas, and an object array counts only
    // when every item is a string.
    var value = Value(parameters, MeasIdsParameter);
    IEnumerable<string>? ids = value switch
      {
      null => null,
      string text when text.TrimStart().StartsWith('[') => ParseJson<string[]>(text, MeasIdsParameter),
      string text => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
      object[] array when array.All(item => item is string) => array.Cast<string>().ToArray(),
      _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{MeasIdsParameter}\" must be an array of meas_ids.", ExceptionCategory.BadRequest),
      };
    // Only an absent parameter yields null. An empty or comma-only string splits into nothing and
    // becomes an empty list, not the default selection.
    if (ids is null)
      {
      return null;
      }

    var selection = ids.ToArray();
    // Every id is checked, but only the first invalid one is named in the error.
    if (selection.FirstOrDefault(id => !HarvestStore.IsValidId(id)) is { } invalid)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{invalid}\" in \"{MeasIdsParameter}\" is not a valid meas_id.", ExceptionCategory.BadRequest);
      }

    // Duplicates are removed with ordinal comparison, keeping the first occurrence's order: "a, b,
    // a" gives a, b, while "A" and "a" both stay.
    return selection.Distinct(StringComparer.Ordinal).ToList();
    }

  /// <summary>
  /// What the consumer already holds, meas_id to level: null when the parameter is not there.
  /// </summary>
  private static IReadOnlyDictionary<string, HarvestLevel>? GetHoldings(IEnumerable<DeviceOperationParameter> parameters)
    {
    // A string must be a JSON object whose values are all strings; a non-string value there fails
    // deserialization and becomes a BadRequest through ParseJson.
    var value = Value(parameters, HoldingsParameter);
    IEnumerable<KeyValuePair<string, object?>>? holdings = value switch
      {
      null => null,
      string text => ParseJson<Dictionary<string, string>>(text, HoldingsParameter).Select(pair => new KeyValuePair<string, object?>(pair.Key, pair.Value)),
      IDictionary<string, object?> dictionary => dictionary,
      _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{HoldingsParameter}\" must be an object of meas_id to {LevelParameter}.", ExceptionCategory.BadRequest),
      };
    if (holdings is null)
      {
      return null;
      }

    // Keys are compared ordinally, so ids differing only in case are separate entries.
    var result = new Dictionary<string, HarvestLevel>(StringComparer.Ordinal);
    foreach (var (measId, levelValue) in holdings)
      {
      // A dictionary that arrives already parsed may hold non-string values; each is refused with
      // the id it belongs to.
      if (levelValue is not string levelText)
        {
        throw Error(ErrorCodes.E83TamsRequestInvalid, $"The {LevelParameter} held for \"{measId}\" must be rows, maps, mapsSurface or full.", ExceptionCategory.BadRequest);
        }

      // ParseLevel throws on an unknown level, so one bad entry rejects the whole holdings
      // parameter.
      result[measId] = ParseLevel(levelText);
      }

    return result;
    }

  private static T ParseJson<T>(string text, string key)
    {
    try
      {
      // The JSON text "null" deserializes to null and is turned into a JsonException, so it gets
      // the same BadRequest as malformed JSON.
      return JsonSerializer.Deserialize<T>(text) ?? throw new JsonException("null");
      }
    catch (JsonException ex)
      {
      throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{key}\" is not valid JSON of the expected shape: {ex.Message}", ExceptionCategory.BadRequest, ex);
      }
    }

  /// <summary>
  /// When keys differ only in case, the first matching parameter wins and the rest are ignored.
  /// </summary>
  private static object? Value(IEnumerable<DeviceOperationParameter> parameters, string key) =>
    parameters.FirstOrDefault(parameter => string.Equals(parameter.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

  /// <summary>
  /// Non-string values are formatted with the invariant culture, so a number 192 becomes "192" and
  /// a boolean true becomes "True".
  /// </summary>
  private static string? GetString(IEnumerable<DeviceOperationParameter> parameters, string key) => Value(parameters, key) switch
    {
    null => null,
    string text => string.IsNullOrWhiteSpace(text) ? null : text.Trim(),
    var value => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

  /// <summary>
  /// bool.TryParse ignores case and surrounding whitespace, so " TRUE " is accepted, but 1, "yes"
  /// and any other number are refused.
  /// </summary>
  private static bool? GetBool(IEnumerable<DeviceOperationParameter> parameters, string key) => Value(parameters, key) switch
    {
    null => null,
    bool flag => flag,
    string text when bool.TryParse(text, out var flag) => flag,
    _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{key}\" must be true or false.", ExceptionCategory.BadRequest),
    };

  /// <summary>
  /// Whole-valued numbers of other types are narrowed: 4L, 4.0m and 4.0 give 4. A fraction such as
  /// 4.5, a value beyond int range such as 5000000000, and the string "4.0" are refused, because
  /// the string path allows only integer syntax.
  /// </summary>
  private static int? GetInt(IEnumerable<DeviceOperationParameter> parameters, string key) => Value(parameters, key) switch
    {
    null => null,
    int number => number,
    long number when number is >= int.MinValue and <= int.MaxValue => (int)number,
    decimal number when number == decimal.Truncate(number) && number is >= int.MinValue and <= int.MaxValue => (int)number,
    double number when number == Math.Truncate(number) && number is >= int.MinValue and <= int.MaxValue => (int)number,
    string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
    _ => throw Error(ErrorCodes.E83TamsRequestInvalid, $"\"{key}\" must be a whole number.", ExceptionCategory.BadRequest),
    };

  /// <summary>
  /// Kinds not listed here, including any added later, fall through to the generic instrument error
  /// E88 with category Instrument.
  /// </summary>
  private static DeviceCommunicationException FromInstrument(TamsInstrumentException ex) => ex.Kind switch
    {
    TamsErrorKind.InvalidAddress => Error(ErrorCodes.E83TamsRequestInvalid, ex.Message, ExceptionCategory.BadRequest, ex),
    TamsErrorKind.Unreachable => Error(ErrorCodes.E86TamsInstrumentUnreachable, ex.Message, ExceptionCategory.Timeout, ex),
    TamsErrorKind.NoHarvestService => Error(ErrorCodes.E93TamsHarvestNotOffered, ex.Message, ExceptionCategory.Capability, ex),
    TamsErrorKind.SerialMismatch => Error(ErrorCodes.E87TamsInstrumentSerialMismatch, ex.Message, ExceptionCategory.Connection, ex),
    _ => Error(ErrorCodes.E88TamsInstrumentError, ex.Message, ExceptionCategory.Instrument, ex),
    };

  /// <summary>
  /// The original exception is kept as the inner exception when there is one; either way the error
  /// number is taken from the code through ExtractErrorNumber.
  /// </summary>
  private static DeviceCommunicationException Error(ErrorCodes code, string message, ExceptionCategory category, Exception? inner = null) =>
    inner is null
      ? new DeviceCommunicationException(ErrorHelpers.ExtractErrorNumber(code), message, category)
      : new DeviceCommunicationException(ErrorHelpers.ExtractErrorNumber(code), message, inner, category);
  }
