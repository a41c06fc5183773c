using Jalsavo.ElementsHub.Runtime;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// Command-line options for the control panel.
/// </summary>
public sealed record ControlPanelOptions
{
	private const string _hubExecutableName = "ElementsHub.exe";

	/// <summary>
	/// Gets the resolved path of the hub executable to launch.
	/// </summary>
	public required string HubExecutable { get; init; }

	/// <summary>
	/// Gets a value indicating whether the panel should start in the tray.
	/// </summary>
	public bool StartMinimized { get; init; }

	/// <summary>
	/// Gets a value indicating whether an existing instance should be told to exit.
	/// </summary>
	public bool QuitRunningInstance { get; init; }

	/// <summary>
	/// Gets the hub's UI port, when it was supplied on the command line.
	/// </summary>
	public int? HubPort { get; init; }

	/// <summary>
	/// Gets who asked the control panel to start the hub.
	/// </summary>
	public string? RequestedBy { get; init; }

	/// <summary>
	/// Parses command line arguments, falling back to environment variables and package defaults.
	/// </summary>
	/// <param name="args">The command line arguments supplied to the panel.</param>
	/// <returns>The parsed options.</returns>
	public static ControlPanelOptions Parse(string[] args)
	{
		string? hub = null;
		bool minimized = false;
		bool quit = false;
		int? hubPort = null;
		string? requestedBy = null;

		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				// A trailing "--hub" with no value falls through and is ignored; a later "--hub"
				// overrides an earlier one.
				case "--hub" when i + 1 < args.Length:
					hub = args[++i];
					break;

				case "--minimized":
					minimized = true;
					break;

				case "--quit":
					quit = true;
					break;

				// An out-of-range or non-numeric port does not match, so the value is left in
				// place and then skipped as an unknown argument on the next pass.
				case "--hub-port" when i + 1 < args.Length
					&& int.TryParse(args[i + 1], out int port)
					&& port is > 0 and < 65536:
					hubPort = port;
					i++;
					break;

				case "--requested-by" when i + 1 < args.Length:
					requestedBy = HubStartedBy.NormalizeRequestedBy(args[++i]);
					break;
			}
		}

		// Precedence is command line, then the ELEMENTSHUB_EXE variable, then the executable
		// beside the panel's own binaries.
		hub ??= Environment.GetEnvironmentVariable("ELEMENTSHUB_EXE");
		hub ??= DefaultHubExecutable();

		return new()
		{
			HubExecutable = Path.GetFullPath(hub),
			StartMinimized = minimized,
			QuitRunningInstance = quit,
			HubPort = hubPort,
			RequestedBy = requestedBy,
		};
	}

	private static string DefaultHubExecutable() => Path.Combine(AppContext.BaseDirectory, _hubExecutableName);
}
