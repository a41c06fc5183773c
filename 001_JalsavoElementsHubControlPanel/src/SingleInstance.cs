using System.IO;
using System.IO.Pipes;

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

	/// <summary>
	/// Requests a later invocation hands to the running one over the signal pipe, one byte each.
	/// </summary>
	private const byte _show = (byte)'S';
	private const byte _quit = (byte)'Q';
	private const byte _startHub = (byte)'H';

	/// <summary>
	/// Named wait handles exist only on Windows, so the lock is an exclusively opened file (a
	/// file lock the system drops when the process ends) and the hand-off a local pipe. The user
	/// name is part of the pipe name, as the pipe is visible machine-wide on some platforms.
	/// </summary>
	private static string LockFile => Path.Combine(HubRuntimeDirectory.DefaultPath, "control-panel.lock");
	private static readonly string _pipeName = _name + "." + Environment.UserName + ".Signal";

	private readonly FileStream _lock;
	private readonly CancellationTokenSource _stop = new();

	private SingleInstance(FileStream lockFile)
	{
		this._lock = lockFile;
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
		FileStream? lockFile = TryLock();

		// A first launch with "--quit" has nobody to signal, so it releases the lock it just won
		// and exits.
		if (lockFile is not null && !requestQuit)
			return new SingleInstance(lockFile);

		if (lockFile is null)
		{
			// The file is written before the signal is sent, so the owner finds it when it wakes on
			// the start signal.
			if (!requestQuit && requestStartHub)
				WriteStartRequest(requestedBy);

			Signal(requestQuit ? _quit : requestStartHub ? _startHub : _show);
		}
		else
		{
			lockFile.Dispose();
		}

		return null;
	}

	private static FileStream? TryLock()
	{
		try
		{
			Directory.CreateDirectory(HubRuntimeDirectory.DefaultPath);
			return new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
		}
		catch (IOException)
		{
			return null;
		}
	}

	/// <summary>
	/// The owner may still be starting up and not listening yet, so the connection waits a while.
	/// </summary>
	private static void Signal(byte request)
	{
		try
		{
			using NamedPipeClientStream client = new(".", _pipeName, PipeDirection.Out);
			client.Connect(10_000);
			client.WriteByte(request);
			client.Flush();
		}
		catch (Exception exception) when (exception is TimeoutException or IOException)
		{
		}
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
	/// <param name="onActivate">Called when another invocation asked to bring the panel forward.</param>
	/// <param name="onQuit">Called when another invocation asked the panel to exit.</param>
	/// <param name="onStartHub">Called when another invocation asked the panel to start the hub.</param>
	public void Listen(Action onActivate, Action onQuit, Action<string?> onStartHub)
	{
		// Taken here, as the thread may go round once more after Dispose has disposed the source;
		// the token still reads as cancelled then.
		CancellationToken stop = this._stop.Token;
		Thread thread = new(() =>
		{
			while (!stop.IsCancellationRequested)
			{
				int request;
				try
				{
					using NamedPipeServerStream server = new(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
					server.WaitForConnectionAsync(stop).GetAwaiter().GetResult();
					request = server.ReadByte();
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (IOException)
				{
					continue;
				}

				// Callbacks run on this background thread, so handlers must marshal to the UI thread
				// themselves.
				switch (request)
				{
					case _show:
						onActivate();
						break;

					case _quit:
						onQuit();
						break;

					case _startHub:
						onStartHub(TakeStartRequest());
						break;
				}
			}
		})
		{
			// Background, so a listener still waiting for a connection does not keep the process alive.
			IsBackground = true,
			Name = "ControlPanel.SingleInstance",
		};
		thread.Start();
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// Cancel first so the listener thread leaves its loop; closing the file releases the lock
		// and deletes it.
		this._stop.Cancel();
		this._lock.Dispose();
		this._stop.Dispose();
	}
}
