/*
 * Receives the browser's sign-in redirect on a local TCP port, writing just enough HTTP/1.1 by
 * hand. Bind opens the listener on the first port it can take, and Port tells the caller which one
 * that is. WaitForCallbackAsync then accepts connections one at a time until one asks for the
 * expected path, answers it with a page and returns its decoded query parameters. Disposing stops
 * the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>A one-shot HTTP listener on 127.0.0.1 that receives the browser redirect.</summary>
public sealed class LoopbackListener : IDisposable
{
    private readonly TcpListener _listener;

    private LoopbackListener(TcpListener listener)
    {
        _listener = listener;
        // Read back from the bound endpoint, so when port 0 was requested this is the port the
        // system picked.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    /// <summary>Binds the first free port of <paramref name="ports"/>, or any free port when none are given.</summary>
    public static LoopbackListener Bind(IReadOnlyList<int> ports)
    {
        // An empty list becomes a single attempt on port 0, which lets the system choose a free
        // port.
        foreach (int port in ports.Count > 0 ? ports : [0])
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return new LoopbackListener(listener);
            }
            catch (SocketException)
            {
                // The listener that failed to start is stopped before the next port is tried.
                listener.Stop();
            }
        }
        // Reached only when every port tried failed; after an empty list the message names no
        // port.
        throw new OidcException("loopback_unavailable", "No loopback port could be bound: " + string.Join(", ", ports));
    }

    /// <summary>
    /// Waits for a request to <paramref name="path"/>, answers it with the page <paramref name="responseHtml"/>
    /// gives and returns its query parameters. Requests to other paths get 404 and are ignored.
    /// </summary>
    public async Task<Dictionary<string, string>> WaitForCallbackAsync(string path, Func<Dictionary<string, string>, string> responseHtml,
        TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the wait either when the caller cancels or when the timeout
        // passes, and it governs accepts, reads and writes alike.
        timeoutSource.CancelAfter(timeout);
        try
        {
            // Each pass serves one connection; the loop ends only on a matching request, a
            // cancellation or an error.
            while (true)
            {
                using TcpClient client = await _listener.AcceptTcpClientAsync(timeoutSource.Token);
                await using NetworkStream stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                string? requestLine = await reader.ReadLineAsync(timeoutSource.Token);
                // the rest of the request head is read and dropped
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(timeoutSource.Token)))
                {
                }

                // A request line looks like "GET /callback?code=abc HTTP/1.1", so the second part
                // is the target; a missing or malformed line counts as "/".
                string target = requestLine?.Split(' ') is { Length: >= 2 } parts ? parts[1] : "/";
                int queryStart = target.IndexOf('?');
                string targetPath = queryStart < 0 ? target : target[..queryStart];
                // Compared exactly, without the query; e.g. a favicon request gets 404 and the
                // wait goes on with the next connection.
                if (targetPath != path)
                {
                    await WriteAsync(stream, "404 Not Found", string.Empty, timeoutSource.Token);
                    continue;
                }

                Dictionary<string, string> parameters = ParseQuery(queryStart < 0 ? string.Empty : target[(queryStart + 1)..]);
                // The page is built from the parameters, so it can differ between an answer that
                // carries a code and one that carries an error.
                await WriteAsync(stream, "200 OK", responseHtml(parameters), timeoutSource.Token);
                return parameters;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout ends up here; a cancellation by the caller leaves as
            // OperationCanceledException.
            throw new OidcException("browser_timeout", "No answer from the browser within " + timeout + ".");
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var parameters = new Dictionary<string, string>();
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] keyValue = pair.Split('=', 2);
            // Splits only at the first "=", so a value may contain "="; "+" becomes a space in
            // values only; a key without "=" maps to an empty string, and a repeated key keeps its
            // last value. E.g. "code=a%2Fb&state=x+y" gives code "a/b" and state "x y".
            parameters[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1].Replace('+', ' ')) : string.Empty;
        }
        return parameters;
    }

    private static async Task WriteAsync(NetworkStream stream, string status, string html, CancellationToken cancellationToken)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts the UTF-8 bytes of the body, not its characters, and Connection:
        // close tells the browser that nothing follows on this connection.
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
    }

    public void Dispose() => _listener.Stop();
}
