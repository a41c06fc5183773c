using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Creates instrument clients sharing one <see cref="HttpClient"/> connection pool.
/// Each client may use its own retry policy; when none is given, <see cref="DefaultPolicy"/> applies.
/// </summary>
public sealed class TamsInstrumentClientFactory : ITamsInstrumentClientFactory
{
    /// <summary>
    /// Per address connect timeout used when several candidate addresses are known for one host
    /// and the request sets no timeout of its own.
    /// </summary>
    internal static readonly TimeSpan AddressConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Request option that sets the per address connect timeout for a single request.
    /// </summary>
    internal static readonly HttpRequestOptionsKey<TimeSpan> ConnectTimeoutOption = new("Jalsavo.Tams.ConnectTimeout");

    /// <summary>
    /// Addresses learned for a host name, appended after the DNS answer when resolving it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IPAddress[]> KnownAddresses =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Most recently connected address, keyed by host name. It is tried first on the next
    /// connection, with the other addresses kept as ordered fallbacks.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IPAddress> LastConnected =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient _httpClient;

    /// <param name="httpClient">
    /// Shared client. <see cref="CreateHttpClient"/> builds one.
    /// </param>
    /// <param name="defaultPolicy">Policy for clients that do not choose their own; defaults to <see cref="TamsRetryPolicy.Transfer"/>.</param>
    public TamsInstrumentClientFactory(HttpClient httpClient, TamsRetryPolicy defaultPolicy = null)
    {
        _httpClient = httpClient;
        // Supplying no policy falls back to Transfer, so DefaultPolicy is never null.
        DefaultPolicy = defaultPolicy ?? TamsRetryPolicy.Transfer;
    }

    /// <summary>The policy used by <see cref="Create"/> when none is provided.</summary>
    public TamsRetryPolicy DefaultPolicy { get; }

    /// <summary>Creates one client bound to <paramref name="address"/>.</summary>
    public TamsInstrumentClient Create(string address, TamsRetryPolicy policy = null)
    {
        // Every client shares the one HttpClient, so its handler settings and timeouts apply to
        // all of them.
        return new TamsInstrumentClient(_httpClient, address, policy ?? DefaultPolicy);
    }

    /// <summary>
    /// Default HttpClient: proxy disabled, decompression left off, a ten second connect timeout,
    /// a one minute pooled connection lifetime and a two minute request timeout.
    ///
    /// The connect callback tries IPv4 addresses first. Literal IP hosts connect to that address
    /// only; resolved hosts are tried in order with the last successfully connected address first.
    /// When several addresses are known a per address timeout applies.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        SocketsHttpHandler handler = new()
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            ConnectCallback = ConnectIPv4First,
        };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
    }

    private static async ValueTask<Stream> ConnectIPv4First(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        string host = context.DnsEndPoint.Host;

        // Literal IP hosts keep that exact address; resolved hosts are ordered by the last
        // connected address.
        IReadOnlyList<IPAddress> addresses = IPAddress.TryParse(host, out IPAddress literal)
            ? [literal]
            : LastConnectedFirst(host, await ResolveAsync(host, cancellationToken));

        TimeSpan? perAddressTimeout;
        // An explicit option wins even for a single address.
        if (context.InitialRequestMessage.Options.TryGetValue(ConnectTimeoutOption, out TimeSpan configuredTimeout))
        {
            perAddressTimeout = configuredTimeout;
        }
        else
        {
            // A single address gets no per address timeout, so it may use the whole handler
            // connect timeout of ten seconds rather than three.
            perAddressTimeout = addresses.Count > 1 ? AddressConnectTimeout : null;
        }

        Socket socket = await ConnectFirstReachable(
            addresses,
            context.DnsEndPoint.Port,
            perAddressTimeout,
            cancellationToken);
        // Literal IP hosts are never remembered, since their address list is never reordered.
        if (literal == null
            && socket.RemoteEndPoint is IPEndPoint { Address: { } connected })
        {
            RememberConnected(host, connected);
        }

        // The stream owns the socket, so disposing the connection closes it.
        return new NetworkStream(socket, ownsSocket: true);
    }

    internal static void RememberAddresses(string host, IEnumerable<string> ips)
    {
        // Only host names are resolved, so addresses for a literal IP host are never used.
        if (IPAddress.TryParse(host, out _))
        {
            return;
        }
        // Unparseable entries are dropped and duplicates removed; if none remain, earlier known
        // addresses are kept rather than cleared.
        IPAddress[] parsed = ips
            .Select(ip => IPAddress.TryParse(ip, out IPAddress address) ? address : null)
            .OfType<IPAddress>()
            .Distinct()
            .ToArray();
        if (parsed.Length > 0)
        {
            KnownAddresses[host] = parsed;
        }
    }

    internal static void RememberConnected(string host, IPAddress address)
    {
        LastConnected[host] = address;
    }

    /// <summary>
    /// Moves the address most recently connected for <paramref name="host"/> to the front
    /// without shrinking the ordered fallback set.
    /// </summary>
    internal static IReadOnlyList<IPAddress> LastConnectedFirst(string host, IReadOnlyList<IPAddress> addresses)
    {
        IPAddress last = LastConnectedAddress(host);
        // A remembered address that DNS and known addresses no longer return is ignored, so a
        // stale entry never adds an address.
        if (last == null || !addresses.Contains(last))
        {
            return addresses;
        }
        List<IPAddress> ordered = [last];
        // Equals compares addresses by value, so the remembered address appears once. Example:
        // last B with [A, B, C] gives [B, A, C].
        ordered.AddRange(addresses.Where(address => !address.Equals(last)));
        return ordered;
    }

    internal static IPAddress LastConnectedAddress(string host)
    {
        return LastConnected.TryGetValue(host, out IPAddress address) ? address : null;
    }

    /// <summary>
    /// DNS answer first, then any remembered addresses for the host that DNS did not return.
    /// A DNS failure is tolerated when remembered addresses exist.
    /// </summary>
    internal static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        IPAddress[] resolved;
        try
        {
            resolved = await Dns.GetHostAddressesAsync(host, cancellationToken);
        }
        catch (SocketException) when (KnownAddresses.ContainsKey(host))
        {
            resolved = [];
        }

        // DNS order comes first and known addresses only add what DNS lacked. Example: DNS [A],
        // known [B, A] gives [A, B].
        return KnownAddresses.TryGetValue(host, out IPAddress[] discovered)
            ? [.. resolved, .. discovered.Except(resolved)]
            : resolved;
    }

    /// <summary>
    /// Connects to the first reachable address, IPv4 addresses first. Each attempt is bounded by
    /// <paramref name="perAddress"/> when set. If all attempts fail, an IPv4 connection refusal
    /// is thrown in preference to the first failure.
    /// </summary>
    internal static async Task<Socket> ConnectFirstReachable(
        IReadOnlyList<IPAddress> addresses,
        int port,
        TimeSpan? perAddress,
        CancellationToken cancellationToken)
    {
        SocketException first = null;
        SocketException refused = null;
        // The sort is stable, so IPv4 addresses move ahead of IPv6 while the last connected
        // address stays first within its family. Example: [v6 last, v4a, v4b] is tried as v4a,
        // v4b, v6.
        foreach (IPAddress address in addresses.OrderBy(address =>
            address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
        {
            Socket socket = new(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Without a per address timeout the attempt is bounded only by the caller's token and
            // the handler's overall connect timeout.
            attempt.CancelAfter(perAddress ?? Timeout.InfiniteTimeSpan);
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, port), attempt.Token);
                return socket;
            }
            catch (SocketException exception)
            {
                socket.Dispose();
                first ??= exception;
                // An IPv4 refusal outranks other failures, whichever address sorted first.
                if (exception.SocketErrorCode == SocketError.ConnectionRefused
                    && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    refused ??= exception;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                socket.Dispose();
                // A timed out address counts as the first failure only when no earlier address
                // failed.
                first ??= new SocketException((int)SocketError.TimedOut);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // With an empty address list no attempt runs, so HostNotFound is thrown.
        throw refused ?? first ?? new SocketException((int)SocketError.HostNotFound);
    }
}
