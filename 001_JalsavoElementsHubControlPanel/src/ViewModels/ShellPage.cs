/*
 * Lists the shell's pages and console entry levels, whose defaults are Overview and Debug.
 */
namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

public enum ShellPage { Overview, Devices, Console, Updates, Licences, Diagnostics, Settings }

public enum ConsoleLevel { Debug, Info, Warning, Error, Note }
