using System.IO;

using Jalsavo.ElementsHub.Runtime;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// Keeps the control panel to a single instance per session.
/// </summary>
public sealed class SingleInstance : IDisposable
{
	/// <summary>
	/// The environment name is part of every handle name, so instances for different environments
	/// do not see each other.
	/// </summary>
	private static readonly string _name = "Jalsavo.ElementsHub.ControlPanel." + HubRuntimeDirectory.EnvironmentName;

	private readonly Mutex _mutex;
	private readonly EventWaitHandle _showSignal;
	private readonly EventWaitHandle _quitSignal;
	private readonly EventWaitHandle _startSignal;
	private readonly CancellationTokenSource _stop = new();

	private SingleInstance(Mutex mutex, EventWaitHandle showSignal, EventWaitHandle quitSignal, EventWaitHandle startSignal)
	{
		this._mutex = mutex;
		this._showSignal = showSignal;
		this._quitSignal = quitSignal;
		this._startSignal = startSignal;
	}

	/// <summary>
	/// Claims the singleton, or hands the request to the running instance.
	/// </summary>
	/// <param name="requestQuit"><see langword="true"/> to ask a running instance to exit.</param>
	/// <param name="requestStartHub"><see langword="true"/> to ask the running instance to start its hub.</param>
	/// <param name="requestedBy">Who is asking the running instance to start its hub.</param>
	/// <returns>The owning instance, or <see langword="null"/> when this process must exit.</returns>
	public static SingleInstance? TryAcquire(bool requestQuit, bool requestStartHub = false, string? requestedBy = null)
	{
		// Names under "Local\\" are scoped to the current session, which is what makes this one
		// instance per session.
		Mutex mutex = new(true, "Local\\" + _name, out bool owned);
		EventWaitHandle show = new(false, EventResetMode.AutoReset, "Local\\" + _name + ".Show");
		EventWaitHandle quit = new(false, EventResetMode.AutoReset, "Local\\" + _name + ".Quit");
		EventWaitHandle startHub = new(false, EventResetMode.AutoReset, "Local\\" + _name + ".Start");

		// A first launch with "--quit" has nobody to signal, so it releases the mutex it just won
		// and exits.
		if (owned && !requestQuit)
			return new SingleInstance(mutex, show, quit, startHub);

		if (!owned)
		{
			// The file is written before the event is set, so the owner finds it when it wakes on
			// the start signal.
			if (!requestQuit && requestStartHub)
				WriteStartRequest(requestedBy);

			(requestQuit ? quit : requestStartHub ? startHub : show).Set();
		}
		else
		{
			// ReleaseMutex is only valid for the owning thread, which is why it appears only on
			// the owned branch.
			mutex.ReleaseMutex();
		}

		show.Dispose();
		quit.Dispose();
		startHub.Dispose();
		mutex.Dispose();
		return null;
	}

	private static void WriteStartRequest(string? requestedBy)
	{
		try
		{
			Directory.CreateDirectory(HubRuntimeDirectory.DefaultPath);
			// A null requester is stored as an empty file; write failures are swallowed and the
			// start signal is still sent.
			File.WriteAllText(StartRequestFile, requestedBy ?? string.Empty);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	private static string? TakeStartRequest()
	{
		try
		{
			if (!File.Exists(StartRequestFile))
				return null;

			string requestedBy = File.ReadAllText(StartRequestFile);
			// Deleting after reading means each request is consumed once; a start signal with no
			// file yields null.
			File.Delete(StartRequestFile);
			return HubStartedBy.NormalizeRequestedBy(requestedBy);
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	private static string StartRequestFile => Path.Combine(HubRuntimeDirectory.DefaultPath, "control-panel-start-request.txt");

	/// <summary>
	/// Starts listening for requests from later invocations.
	/// </summary>
	/// <param name="onShowRequested">Called when another invocation asked to bring the panel forward.</param>
	/// <param name="onQuitRequested">Called when another invocation asked the panel to exit.</param>
	/// <param name="onStartHubRequested">Called when another invocation asked the panel to start the hub.</param>
	public void Listen(Action onShowRequested, Action onQuitRequested, Action<string?> onStartHubRequested)
	{
		Thread thread = new(() =>
		{
			// WaitAny returns the lowest signalled index, so show wins over quit or start if
			// several fire together; the stop handle is last.
			WaitHandle[] handles = [this._showSignal, this._quitSignal, this._startSignal, this._stop.Token.WaitHandle];

			while (true)
			{
				switch (WaitHandle.WaitAny(handles))
				{
					case 0:
						// Callbacks run on this background thread, so handlers must marshal to the
						// UI thread themselves.
						onShowRequested();
						break;

					case 1:
						onQuitRequested();
						break;

					case 2:
						onStartHubRequested(TakeStartRequest());
						break;

					default:
						return;
				}
			}
		})
		{
			// Background, so a listener still blocked in WaitAny does not keep the process alive.
			IsBackground = true,
			Name = "ControlPanel.SingleInstance",
		};
		thread.Start();
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// Cancel first so the listener thread leaves its loop before the handles it waits on are
		// disposed.
		this._stop.Cancel();
		this._showSignal.Dispose();
		this._quitSignal.Dispose();
		this._startSignal.Dispose();
		// Must run on the thread that called TryAcquire, since a mutex is owned by the acquiring
		// thread.
		this._mutex.ReleaseMutex();
		this._mutex.Dispose();
		this._stop.Dispose();
	}
}
