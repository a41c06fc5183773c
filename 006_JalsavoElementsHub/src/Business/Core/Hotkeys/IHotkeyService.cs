namespace Jalsavo.ElementsHub.Business.Core.Hotkeys;

/// <summary>
/// Service that handles console hotkeys.
/// </summary>
public interface IHotkeyService
{
  /// <summary>
  /// Register a hotkey.
  /// </summary>
  /// <param name="key">The console key.</param>
  /// <param name="modifiers">The modifier keys.</param>
  /// <param name="handler">The action to execute.</param>
  /// <param name="description">The description shown in the help.</param>
  void RegisterHotkey(ConsoleKey key, ConsoleModifiers modifiers, Func<Task> handler, string description = "");

  /// <summary>
  /// Try to handle a key press as hotkey.
  /// </summary>
  /// <param name="keyInfo">The key info from Console.ReadKey.</param>
  /// <returns>True if the key was handled as hotkey.</returns>
  bool TryHandle(ConsoleKeyInfo keyInfo);

  /// <summary>
  /// Get all registered hotkey descriptions.
  /// </summary>
  /// <returns>List of hotkey descriptions.</returns>
  IReadOnlyList<string> GetRegisteredHotkeys();
}
