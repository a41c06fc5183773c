using System.Globalization;
using System.IO.Ports;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// The analyser mount: an Elliptec rotation module on a serial adapter at 9600 baud.
///
/// Protocol notes:
///   - MA/HO commands answer "PO" with the reached position, or a "GS" status code.
///   - A GS02/GS0A status (mechanical timeout / sensor error) is treated as a
///     possible end-of-travel stop: accepted when the position is on target,
///     retried once otherwise.
///   - The input buffer is discarded before every command so no stale reply is read.
/// </summary>
public sealed class ElliptecRotator : IBlueHazeAnalyser, IDisposable
{
	private readonly SerialPort _port;
	private readonly char _address;

	public string PortName => _port.PortName;

	public string Serial { get; }

	public double PulsesPerDegree { get; }

	private readonly List<string> _warnings = [];

	private ElliptecRotator(SerialPort port, char address, string info)
	{
		_port = port;
		_address = address;

		// IN reply body: serial at 2 (8 chars), 4 hex digits at 18, 8 hex pulses at 22.
		var body = info[3..];
		Serial = body.Substring(2, 8);
		var mountType = int.Parse(body.Substring(18, 4), NumberStyles.HexNumber);
		var pulsesPerRevolution = long.Parse(body.Substring(22, 8), NumberStyles.HexNumber);
		// Mount type 0 falls back to 360 so the division cannot be by zero; otherwise pulses per
		// degree is pulses per revolution divided by the mount-type value as parsed.
		PulsesPerDegree = mountType > 0 ? (double) pulsesPerRevolution / mountType : pulsesPerRevolution / 360.0;
	}

	/// <summary>
	/// Finds the Elliptec rotator: FTDI ports are probed first, then the remaining
	/// COM ports. Each candidate is asked for its ID, so a port name alone
	/// identifies nothing.
	/// </summary>
	/// <param name="portName">A COM port to use directly; null scans the FTDI ports
	/// first, then the others.</param>
	/// <param name="address">The module's address.</param>
	public static ElliptecRotator Find(string? portName = null, char address = '0')
	{
		if (!string.IsNullOrWhiteSpace(portName))
		{
			// An explicit port is probed once; failure throws instead of falling back to a scan.
			return Open(portName, address) ?? throw new InvalidOperationException($"No Elliptec rotator found on {portName}.");
		}

		var ftdi = FtdiPorts().ToList();
		// Ports already tried as FTDI are excluded, case-insensitively, so no port is probed
		// twice.
		var others = SerialPort.GetPortNames()
			.Except(ftdi, StringComparer.OrdinalIgnoreCase)
			.OrderBy(name => name);

		foreach (var candidate in ftdi.Concat(others))
		{
			var found = Open(candidate, address);
			if (found is not null)
			{
				return found;
			}
		}

		throw new InvalidOperationException("No Elliptec rotator found on any COM port.");
	}

	private static ElliptecRotator? Open(string portName, char address)
	{
		SerialPort? candidate = null;
		try
		{
			candidate = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
			{
				ReadTimeout = 500,
				WriteTimeout = 500,
				NewLine = "\r\n"
			};
			// A stalled port can hang inside Open(): give it 1.5 s at most.
			if (!Task.Run(candidate.Open).Wait(1500) || !candidate.IsOpen)
			{
				candidate.Dispose();
				return null;
			}
			candidate.DiscardInBuffer();
			candidate.Write($"{address}in");
			// ReadLine uses the 500 ms ReadTimeout; a silent port throws and lands in the catch,
			// which disposes the port.
			var info = candidate.ReadLine().Trim();
			// Length 33 covers the 3-char header plus body fields up to offset 22+8 of the body.
			if (info.Length >= 33 && info[0] == address && info.Substring(1, 2) == "IN")
			{
				// On success the open port is handed to the rotator, which then owns and disposes
				// it.
				return new ElliptecRotator(candidate, address, info);
			}
			candidate.Dispose();
			return null;
		}
		catch
		{
			candidate?.Dispose();
			return null;
		}
	}

	/// <summary>
	/// FTDI COM ports, taken from the registry: each instance subkey of the
	/// VID_0403&amp;PID_6015 USB key holds the COM port name in "Device Parameters".
	/// The result is intersected with SerialPort.GetPortNames(), so a leftover entry
	/// of an unplugged unit is not probed. Windows-only; other platforms yield nothing.
	/// </summary>
	private static IEnumerable<string> FtdiPorts()
	{
		if (!OperatingSystem.IsWindows())
		{
			return [];
		}
		var found = new List<string>();
		try
		{
			using var usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0403&PID_6015");
			foreach (var instance in usb?.GetSubKeyNames() ?? [])
			{
				using var parameters = usb!.OpenSubKey($@"{instance}\Device Parameters");
				if (parameters?.GetValue("PortName") is string port)
				{
					found.Add(port);
				}
			}
		}
		catch
		{
			// no registry access: fall through to the port-name ordering alone
		}
		var present = SerialPort.GetPortNames();
		// Distinct drops a COM name listed under more than one instance subkey.
		return found.Where(name => present.Contains(name, StringComparer.OrdinalIgnoreCase)).Distinct();
	}

	/// <summary>Homes the rotator and returns the reached position.</summary>
	public double Home()
	{
		// Homing gets 8 s to reply, the same as a move.
		return ParsePosition(Send("ho0", 8000));
	}

	/// <summary>Moves to an absolute angle (degrees) and waits for the reply.
	/// A GS02/GS0A status that lands within 0.1 deg of the target is accepted with a
	/// warning. Otherwise the move is retried once (with a warning); a second such
	/// status off target throws.</summary>
	public double MoveTo(double degrees)
	{
		// Normalises into [0, 360): for example -30 becomes 330 and 725 becomes 5.
		degrees = ((degrees % 360) + 360) % 360;
		// The target is sent as 8 uppercase hex digits of pulses.
		var target = (int) Math.Round(degrees * PulsesPerDegree);
		var attempts = 0;
		while (true)
		{
			try
			{
				return ParsePosition(Send($"ma{target:X8}", 8000));
			}
			catch (RotatorStatusException stop) when (stop.Code is "02" or "0A")
			{
				// Position issues a fresh gp query, so the reached angle is read after the stop.
				var reached = Position;
				// Wrap180 keeps 359.95 against a target of 0.02 a 0.07 deg miss rather than
				// 359.93.
				if (Math.Abs(Wrap180(reached - degrees)) <= 0.1)
				{
					_warnings.Add($"{stop.Message} at {degrees:F2} deg; position {reached:F2} deg accepted.");
					return reached;
				}
				// attempts starts at 0, so exactly one retry runs before an off-target stop
				// throws.
				if (attempts >= 1)
				{
					throw new InvalidOperationException($"{stop.Message} at {degrees:F2} deg; stopped at {reached:F2} deg. Check nothing touches the mount or its cable.");
				}
				_warnings.Add($"{stop.Message} at {degrees:F2} deg (stopped at {reached:F2}); retried.");
				attempts++;
			}
		}
	}

	/// <summary>The current position in degrees.</summary>
	public double Position => ParsePosition(Send("gp", 1000));

	/// <summary>Warnings accumulated since the last call.</summary>
	public IReadOnlyList<string> TakeWarnings()
	{
		var taken = _warnings.ToList();
		_warnings.Clear();
		return taken;
	}

	private static double Wrap180(double degrees)
	{
		// Maps any difference into [-180, 180): 350 gives -10, -190 gives 170.
		return ((degrees + 180) % 360 + 360) % 360 - 180;
	}

	private string Send(string command, int timeoutMilliseconds)
	{
		// Nothing stale may be left for this call to pick up.
		_port.DiscardInBuffer();
		// ReadTimeout is reset on every call because moves and queries need different waits.
		_port.ReadTimeout = timeoutMilliseconds;
		_port.Write(_address + command);
		return _port.ReadLine().Trim();
	}

	private double ParsePosition(string reply)
	{
		if (reply.Length >= 11 && reply.Substring(1, 2) == "PO")
		{
			// The 8 hex digits are read as unsigned and then cast to int, so values above
			// 0x7FFFFFFF become negative angles.
			return (int) uint.Parse(reply.Substring(3, 8), NumberStyles.HexNumber) / PulsesPerDegree;
		}
		if (reply.Length >= 5 && reply.Substring(1, 2) == "GS")
		{
			// The status code is carried separately so MoveTo can filter on it without parsing
			// text.
			throw new RotatorStatusException(reply.Substring(3, 2), $"Rotator error status {reply.Substring(3, 2)} ({StatusText(reply.Substring(3, 2))})");
		}
		throw new InvalidOperationException($"Unexpected rotator reply '{reply}'.");
	}

	private static string StatusText(string code) => code switch
	{
		"00" => "OK",
		"01" => "communication timeout",
		"02" => "mechanical timeout",
		"03" => "command not understood",
		"04" => "value out of range",
		"05" => "module isolated",
		"06" => "module out of isolation",
		"07" => "initialising error",
		"08" => "thermal error",
		"09" => "busy",
		"0A" => "sensor error",
		"0B" => "motor error",
		"0C" => "out of range",
		"0D" => "over current",
		_ => "reserved"
	};

	public void Dispose()
	{
		_port.Dispose();
	}
}
