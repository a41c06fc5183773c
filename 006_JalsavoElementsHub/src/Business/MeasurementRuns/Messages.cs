using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// How a run ended.
/// </summary>
public enum MeasurementRunEndReason
{
  /// <summary>
  /// The wanted number of deliveries was reached.
  /// </summary>
  Count,

  /// <summary>
  /// The wanted duration elapsed.
  /// </summary>
  Duration,

  /// <summary>
  /// A client requested the stop.
  /// </summary>
  Stopped,

  /// <summary>
  /// Too many failed attempts in a row.
  /// </summary>
  Failures,

  /// <summary>
  /// The interruption wasn't temporary: the run ended for good.
  /// </summary>
  DeviceDisconnected,

  /// <summary>
  /// The Hub was shut down.
  /// </summary>
  HubShutdown,

  /// <summary>
  /// The file system is full.
  /// </summary>
  DiskFull,

  /// <summary>
  /// Unexpected error.
  /// </summary>
  Error,
}

/// <summary>
/// How a run takes pictures with the image capture.
/// </summary>
public enum MeasurementRunImageMode
{
  /// <summary>
  /// No pictures, not even when a preview gives them for free.
  /// </summary>
  None,

  /// <summary>
  /// Every successful measurement.
  /// </summary>
  All,

  /// <summary>
  /// Every N-th successful measurement.
  /// </summary>
  EveryNth,
}

/// <summary>
/// Why a run was (temporarily or definitely) interrupted.
/// </summary>
public enum MeasurementRunInterruptionReason
{
  /// <summary>
  /// The device doesn't respond and isn't findable anymore.
  /// </summary>
  DeviceDisconnected,

  /// <summary>
  /// Too many failed attempts in a row.
  /// </summary>
  Failures,

  /// <summary>
  /// Measurements were actually started (or a preview delivered a picture), but no successful reading came within the timeout.
  /// </summary>
  ReadingTimeout,

  /// <summary>
  /// The Hub restarted mid-run.
  /// </summary>
  HubRestart,
}

/// <summary>
/// The lifecycle state of a run.
/// </summary>
public enum MeasurementRunState
{
  /// <summary>
  /// Running.
  /// </summary>
  Running,

  /// <summary>
  /// Stop requested; the last delivery is still written.
  /// </summary>
  Stopping,

  /// <summary>
  /// Interrupted; someone decides.
  /// </summary>
  Waiting,

  /// <summary>
  /// Completed as configured.
  /// </summary>
  Completed,

  /// <summary>
  /// Stopped by a client.
  /// </summary>
  Stopped,

  /// <summary>
  /// Ended with an error.
  /// </summary>
  Failed
}
