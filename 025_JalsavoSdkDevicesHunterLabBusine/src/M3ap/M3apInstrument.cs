using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;
using Jalsavo.Sdk.Devices.HunterLab.Business.Errors;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

/// <summary>
/// ColorFlex family operations carried over the M3AP connection.
/// </summary>
internal sealed class M3apInstrument
{
    private readonly M3apConnection _connection;

    public M3apInstrument(M3apConnection connection) => _connection = connection;

    public string PortName => _connection.PortName;

    /// <summary>
    /// Switches the instrument into or out of remote mode.
    /// </summary>
    public Task SetRemoteMode(bool remote, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        => _connection.Request(remote ? "+0001" : "+0000", timeout ?? ColorFlexConstants.QueryTimeout, cancellationToken);

    /// <summary>
    /// Reads the USB identity and the internal identification reply.
    /// </summary>
    public async Task<ColorFlexIdentity> ReadIdentity(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // The two queries run one after the other on the same connection; both replies must arrive
        // before parsing.
        var type = await _connection.Request("#0001", timeout ?? ColorFlexConstants.QueryTimeout, cancellationToken);
        var identification = await _connection.Request("#0000", timeout ?? ColorFlexConstants.QueryTimeout, cancellationToken);
        // Parse turns a FormatException from the field reader into a device communication error.
        return Parse(() => ParseIdentity(type, identification));
    }

    /// <summary>
    /// Reads the spectral range reported over this channel.
    /// </summary>
    public async Task<M3apSpectralRange> ReadSpectralRange(CancellationToken cancellationToken = default)
    {
        var payload = await _connection.Request("#0010", ColorFlexConstants.QueryTimeout, cancellationToken);
        return Parse(() => ParseSpectralRange(payload));
    }

    /// <summary>
    /// Reads the firmware version reported over this channel, or returns null when the
    /// instrument reports none.
    /// </summary>
    /// <remarks>
    /// The response can be a bare acknowledgement with nothing after it, which is not
    /// an error.
    /// </remarks>
    public async Task<string?> ReadUsbFirmware(CancellationToken cancellationToken = default)
    {
        var payload = await _connection.Request("#000F", ColorFlexConstants.QueryTimeout, cancellationToken);
        return Parse(() => ParseUsbFirmware(payload));
    }

    /// <summary>
    /// Runs the standardisation routine at the given level (<c>I</c> command) and
    /// returns the instrument status.
    /// </summary>
    public async Task<M3apStatus> Standardize(int level, CancellationToken cancellationToken = default)
    {
        // Standardisation and measurement use FlashTimeout instead of QueryTimeout.
        var payload = await _connection.Request($"I{level}", ColorFlexConstants.FlashTimeout, cancellationToken);
        return Parse(() => ParseStandardization(payload));
    }

    /// <summary>
    /// Requests photometric data (<c>H</c> command) and returns the instrument status
    /// together with the samples.
    /// </summary>
    public async Task<(M3apStatus Status, float[] Samples)> ReadPhotometricData(CancellationToken cancellationToken = default)
    {
        var payload = await _connection.Request("H", ColorFlexConstants.FlashTimeout, cancellationToken);
        return Parse(() => ParsePhotometricData(payload));
    }

    internal static ColorFlexIdentity ParseIdentity(string typePayload, string identificationPayload)
    {
        var type = new M3apFieldReader(typePayload);
        // Each reply echoes its command, and Expect checks the echo before fields are read.
        type.Expect("#0001");
        var serial = type.ReadString();
        var flavor = type.ReadChar();
        var instrumentType = type.ReadChar();

        var identification = new M3apFieldReader(identificationPayload);
        identification.Expect("#0000");
        // Sensor and firmware are optional trailing fields; a reply that stops early gives nulls.
        var sensor = identification.HasMore ? identification.ReadString() : null;
        var firmware = identification.HasMore ? identification.ReadString() : null;

        return new ColorFlexIdentity
        {
            SerialNumber = serial.Trim(),
            Flavor = flavor,
            InstrumentType = instrumentType,
            SensorName = sensor,
            FirmwareVersion = firmware,
        };
    }

    internal static M3apSpectralRange ParseSpectralRange(string payload)
    {
        var reader = new M3apFieldReader(payload);
        reader.Expect("#0010");
        // Arguments are evaluated left to right, so the four reads fill low, high, points and
        // interval in that order.
        return new M3apSpectralRange(reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
    }

    internal static string? ParseUsbFirmware(string payload)
    {
        // An empty payload is the bare acknowledgement described above and yields null without
        // reaching Expect.
        if (payload.Length == 0)
            return null;
        var reader = new M3apFieldReader(payload);
        reader.Expect("#000F");
        return reader.HasMore ? reader.ReadString() : null;
    }

    internal static M3apStatus ParseStandardization(string payload)
    {
        var reader = new M3apFieldReader(payload);
        reader.Expect("I");
        // The integer is cast without checking; bits not in M3apStatus are kept and shown by
        // Describe as unknown flags.
        return (M3apStatus)reader.ReadInt();
    }

    internal static (M3apStatus Status, float[] Samples) ParsePhotometricData(string payload)
    {
        var reader = new M3apFieldReader(payload);
        reader.Expect("H");
        var status = (M3apStatus)reader.ReadInt();
        // Each sample is eight characters, so a trailing partial sample is rejected instead of
        // being ignored. Example: 32 remaining characters give 4 samples.
        if (reader.Remaining % 8 != 0)
            throw new FormatException($"The spectral data block has {reader.Remaining} characters, not a multiple of 8.");

        var count = reader.Remaining / 8;
        var samples = new float[count];
        for (var i = 0; i < count; i++)
            samples[i] = reader.ReadFloat();
        return (status, samples);
    }

    private T Parse<T>(Func<T> parse)
    {
        try
        {
            return parse();
        }
        catch (FormatException e)
        {
            // Only FormatException is wrapped here; other exceptions pass through unchanged.
            throw new DeviceCommunicationException(
                ColorFlexErrorCodes.E104MalformedResponse,
                $"The instrument on {PortName} sent a malformed response: {e.Message}",
                e,
                ExceptionCategory.InvalidResponse);
        }
    }
}
