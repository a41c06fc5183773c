using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.AppUpdate;

/// <summary>
/// I provide information about an app update action.
/// </summary>
public enum AppUpdateActions
{
  /// <summary>
  /// Use this to check for updates.
  /// </summary>
  Check,

  /// <summary>
  /// Use this to download a new version.
  /// </summary>
  Download,

  /// <summary>
  /// Use this to apply and restart the application with a new version.
  /// </summary>
  ApplyAndRestart
}
