/*
 * Serves one HTTP request per loopback connection. Start binds the listener and runs AcceptLoop,
 * which passes each client to Handle without waiting for it. Respond checks Host and Origin,
 * answers OPTIONS preflights itself, reads POST bodies and hands a BridgeRequest to the injected
 * handler. Write then serializes the handler's BridgeResponse, adding CORS headers for the
 * accepted origin. Failures become JSON bodies of the form {ok:false,error}, with the
 * BridgeException status, 408 on a timeout or 500 otherwise; every response closes the connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FM27Plugins;

namespace FMKCBridge;

/// <summary>
/// A minimal HTTP/1.1 server on 127.0.0.1:port, written against sockets rather than HttpListener.
/// Loopback only – nothing non-local ever gets this far.
/// </summary>
public sealed class BridgeServer : IDisposable
{
    /// <summary>The largest body we take: 64 MB, a 4096x4096 RGBA image.</summary>
    public const long MaxBodyBytes = 64L << 20;

    /// <summary>
    /// Caps the request line plus headers; ReadHead answers 431 when the buffer fills before the
    /// blank line that ends the head.
    /// </summary>
    private const int MaxHeaderBytes = 16 * 1024;
    /// <summary>
    /// Each timeout covers the whole head or the whole body, not each single read; expiry surfaces
    /// as OperationCanceledException, which Handle turns into 408.
    /// </summary>
    private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Null until Start runs, so Dispose before Start only cancels the token.
    /// </summary>
    private TcpListener? _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly int _port;
    private readonly HashSet<string> _origins;
    /// <summary>
    /// Called once per accepted request that isn't OPTIONS; only POST requests carry a Body.
    /// </summary>
    private readonly Func<BridgeRequest, Task<BridgeResponse>> _handle;

    public BridgeServer(int port, IEnumerable<string> allowedOrigins, Func<BridgeRequest, Task<BridgeResponse>> handle)
    {
        _port = port;
        _origins = new HashSet<string>(allowedOrigins, StringComparer.OrdinalIgnoreCase);
        _handle = handle;
    }

    public void Start()
    {
        // Binding to IPAddress.Loopback means only this machine can connect.
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        _ = AcceptLoop();
        PluginLog.Info($"listening on http://127.0.0.1:{_port} for {string.Join(", ", _origins)}");
    }

    public void Dispose()
    {
        // Cancelling before stopping the listener lets AcceptLoop see the accept failure that Stop
        // causes as shutdown and break, instead of logging a warning and retrying.
        _stop.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                if (_stop.IsCancellationRequested) break;
                PluginLog.Warn("accept: " + e.Message);
                continue;
            }
            // Not awaited, so a slow client can't hold up the next accept; each Handle disposes
            // its own client.
            _ = Handle(client);
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            // Stays null if ReadHead throws, and Origin is only set once Respond accepts it, so
            // error answers written before that point carry no CORS headers.
            Head? head = null;
            try
            {
                head = await ReadHead(stream);
                await Respond(stream, head);
            }
            catch (BridgeException e)
            {
                await TryWrite(stream, head, new BridgeResponse { Status = e.Status, Json = new { ok = false, error = e.Message } });
            }
            catch (OperationCanceledException)
            {
                await TryWrite(stream, head, new BridgeResponse { Status = 408, Json = new { ok = false, error = "request timed out" } });
            }
            catch (Exception e) when (e is IOException or SocketException)
            {
                // The client went away; nothing to answer.
            }
            catch (Exception e)
            {
                PluginLog.Error("request failed: " + e);
                await TryWrite(stream, head, new BridgeResponse { Status = 500, Json = new { ok = false, error = e.Message } });
            }
        }
    }

    /// <summary>Checks Host and Origin, reads the body and answers. Origin and CORS are decided here, in one place.</summary>
    private async Task Respond(NetworkStream stream, Head head)
    {
        if (head.Header("Host") != $"127.0.0.1:{_port}" && head.Header("Host") != $"localhost:{_port}")
            throw new BridgeException(403, "wrong Host");

        var origin = head.Header("Origin");
        if (origin is null || !_origins.Contains(origin))
        {
            // No Origin at all means a non-browser caller, and a browser always sends one on
            // cross-origin requests.
            PluginLog.Warn($"refused {head.Method} {head.Path} from {origin ?? "a request without an Origin"}");
            throw new BridgeException(403, origin is null
                ? "only the kit creator and the bulk generator can use the bridge"
                : $"origin {origin} isn't allowed");
        }
        // Write echoes this value in Access-Control-Allow-Origin.
        head.Origin = origin;

        // The preflight never reaches the handler; Write adds the Allow-Methods, Allow-Headers and
        // Max-Age headers because the method is OPTIONS.
        if (head.Method == "OPTIONS") { await Write(stream, head, new BridgeResponse { Status = 204 }); return; }

        var request = new BridgeRequest { Method = head.Method, Path = head.Path, Query = head.Query };
        if (head.Method == "POST") request.Body = await ReadBody(stream, head);
        await Write(stream, head, await _handle(request));
    }

    // ----- HTTP -----

    private sealed class Head
    {
        public string Method = "";
        public string Path = "";
        public string? Origin;
        public readonly Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Query = [];
        public byte[] Leftover = [];

        public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
    }

    private static async Task<Head> ReadHead(NetworkStream stream)
    {
        // One token for the whole head, so a client trickling bytes can't extend it past ten
        // seconds.
        using var timeout = new CancellationTokenSource(HeaderTimeout);
        var buffer = new byte[MaxHeaderBytes];
        var length = 0;
        int end;
        while ((end = IndexOfHeaderEnd(buffer, length)) < 0)
        {
            // Checked before reading because a full buffer leaves no room for ReadAsync to fill.
            if (length == buffer.Length) throw new BridgeException(431, "headers too large");
            var read = await stream.ReadAsync(buffer.AsMemory(length), timeout.Token);
            if (read == 0) throw new IOException("connection closed");
            length += read;
        }

        // Only the bytes before the first CRLFCRLF are decoded; lines[0] is the request line.
        var lines = Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // "GET /kits?id=5 HTTP/1.1" splits into exactly three parts; extra spaces or a non-1.x
        // version fail with 400.
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.")) throw new BridgeException(400, "bad request line");

        // "/kits?id=5&name=a+b" gives Path "/kits" and Query {id:"5", name:"a b"}; Leftover keeps
        // any bytes read past the blank line, which ReadBody uses first.
        var head = new Head
        {
            Method = requestLine[0].ToUpperInvariant(),
            Path = requestLine[1].Split('?', 2)[0],
            Query = ParseQuery(requestLine[1].Split('?', 2).ElementAtOrDefault(1) ?? ""),
            // Anything the client pipelined after the headers is body.
            Leftover = buffer.AsSpan(end + 4, length - end - 4).ToArray(),
        };
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Lines with no colon, or one at position 0, are skipped; a repeated header name keeps
            // its last value.
            if (colon > 0) head.Headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return head;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            // A key with no '=' maps to ""; a repeated key keeps its last value.
            result[Decode(kv[0])] = kv.Length > 1 ? Decode(kv[1]) : "";
        }
        return result;
    }

    /// <summary>
    /// '+' becomes a space before unescaping, so a literal plus must arrive as %2B.
    /// </summary>
    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    private static int IndexOfHeaderEnd(byte[] buffer, int length)
    {
        // i + 3 < length keeps all four bytes inside the data read; the result is the index of the
        // first '\r', so end + 4 is the first body byte.
        for (var i = 0; i + 3 < length; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
        return -1;
    }

    private static async Task<byte[]> ReadBody(NetworkStream stream, Head head)
    {
        // Chunked or other transfer encodings are refused; only a fixed Content-Length is read.
        if (head.Header("Transfer-Encoding") is not null) throw new BridgeException(411, "send a Content-Length");
        // A POST without Content-Length gets an empty body.
        if (head.Header("Content-Length") is not { } rawLength) return [];
        if (!long.TryParse(rawLength, out var declared) || declared < 0) throw new BridgeException(400, "bad Content-Length");
        // Checked before allocating, so the declared size can't force an oversized array.
        if (declared > MaxBodyBytes) throw new BridgeException(413, "the body is over 64 MB");

        // The interim 100 Continue goes out only after the length passes the checks above, just
        // before the body is read.
        if (string.Equals(head.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());

        // A declared length of 0 gives an empty array, and the loop below never runs.
        var body = new byte[declared];
        // Leftover bytes already arrived with the head and go first; any beyond the declared
        // length are dropped.
        var have = Math.Min(head.Leftover.Length, body.Length);
        Array.Copy(head.Leftover, body, have);

        using var timeout = new CancellationTokenSource(BodyTimeout);
        while (have < body.Length)
        {
            var read = await stream.ReadAsync(body.AsMemory(have), timeout.Token);
            if (read == 0) throw new IOException("connection closed mid-body");
            have += read;
        }
        return body;
    }

    private static async Task TryWrite(NetworkStream stream, Head? head, BridgeResponse response)
    {
        // Used on error paths, where the client may already have gone; failures to write are
        // swallowed.
        try { await Write(stream, head, response); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    }

    private static async Task Write(NetworkStream stream, Head? head, BridgeResponse response)
    {
        // Bytes wins over Json; with neither, the body is empty and Content-Length is 0.
        var body = response.Bytes ?? (response.Json is null ? [] : JsonSerializer.SerializeToUtf8Bytes(response.Json, Json));
        var contentType = response.ContentType ?? (response.Json is not null ? "application/json; charset=utf-8" : null);

        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {response.Status} {Reason(response.Status)}\r\n");
        if (contentType is not null) sb.Append($"Content-Type: {contentType}\r\n");
        sb.Append($"Content-Length: {body.Length}\r\n");
        sb.Append("Cache-Control: no-store\r\n");
        sb.Append("Connection: close\r\n");
        // The handler's extra headers follow the fixed ones.
        foreach (var (name, value) in response.Headers) sb.Append($"{name}: {value}\r\n");

        // Set only after Respond accepted the Origin, so refused or failed-early requests get no
        // CORS headers.
        if (head?.Origin is { } origin)
        {
            sb.Append($"Access-Control-Allow-Origin: {origin}\r\n");
            sb.Append("Vary: Origin\r\n");
            // Lists the handler's header names so browser script is allowed to read them.
            if (response.Headers.Count > 0)
                sb.Append($"Access-Control-Expose-Headers: {string.Join(", ", response.Headers.Keys)}\r\n");
            if (head.Method == "OPTIONS")
            {
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                sb.Append("Access-Control-Max-Age: 600\r\n");
                // Chrome's Private Network Access preflight.
                if (head.Header("Access-Control-Request-Private-Network") == "true")
                    sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            }
        }
        // The blank line ends the head; the body follows in a second write.
        sb.Append("\r\n");

        await stream.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()));
        await stream.WriteAsync(body);
    }

    /// <summary>
    /// Unlisted statuses get the phrase "Error", so 500 is sent as "HTTP/1.1 500 Error".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK", 204 => "No Content", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 408 => "Request Timeout", 409 => "Conflict", 411 => "Length Required",
        413 => "Payload Too Large", 431 => "Request Header Fields Too Large", _ => "Error",
    };
}
