namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// The event types a reader of the Hub API's own NDJSON feed (<c>GET .../runs/{id}/events</c>) sees.
/// </summary>
public static class MeasurementRunEventTypes
{
  /// <summary>
  /// A delivery.
  /// </summary>
  public const string Reading = "reading";

  /// <summary>
  /// An attempt without result within the run.
  /// </summary>
  public const string Failure = "failure";

  /// <summary>
  /// The run is temporarily interrupted.
  /// </summary>
  public const string Interrupted = "interrupted";

  /// <summary>
  /// The run continues after an interruption.
  /// </summary>
  public const string Resumed = "resumed";

  /// <summary>
  /// The run ended (and nothing after this event comes).
  /// </summary>
  public const string End = "end";
}
