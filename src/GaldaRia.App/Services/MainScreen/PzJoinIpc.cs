/*
 * Talks JSON-RPC 2.0 over a loopback WebSocket whose address and owner token come from a
 * descriptor file. ConnectAsync must run first: it validates the descriptor, requires the PID to
 * pass the caller's game-process check, connects without a proxy, authenticates and records the
 * port. Each later query goes through SendAsync, which sends one request with the next id and then
 * reads whole text messages until a reply with that id arrives, dropping any others. All calls
 * share one socket and id counter, and each one reads replies until its own arrives.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldaRia.Core;
using GaldaRia.Core.Api;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>
/// WebSocket JSON-RPC client for the session-scoped PZCS launcher IPC endpoint.
/// </summary>
internal sealed class PzJoinIpc : IDisposable
{
    /// <summary>
    /// The descriptor's JSON shape, read with the shared JsonDefaults options.
    /// </summary>
    private sealed record Endpoint(
        int SchemaVersion,
        string Side,
        string ProtocolVersion,
        string Url,
        int Pid,
        string OwnerToken);

    /// <summary>
    /// Prefix for the join methods. For example, Interface + "status" gives
    /// "wl-launcher-join.client.status".
    /// </summary>
    private const string Interface = "wl-launcher-join.client.";
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// The counter is pre-incremented, so the first request gets id 1.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// The endpoint port is set after authentication and placed in the ipcPort fragment of the
    /// Project Pal URL.
    /// </summary>
    private int _port;

    public async Task ConnectAsync(string descriptorPath, Func<int, bool> isGameProcess, CancellationToken ct)
    {
        await using FileStream file = File.OpenRead(descriptorPath);
        Endpoint? descriptor = await JsonSerializer.DeserializeAsync<Endpoint>(file, JsonDefaults.Options, ct)
            .ConfigureAwait(false);
        if (descriptor is null || descriptor.SchemaVersion != 1 || descriptor.Side != "client"
            || descriptor.ProtocolVersion != "1.0.0" || !isGameProcess(descriptor.Pid)
            || string.IsNullOrWhiteSpace(descriptor.OwnerToken)
            || !Uri.TryCreate(descriptor.Url, UriKind.Absolute, out Uri? address)
            || address.Scheme != "ws" || address.Host != "127.0.0.1" || address.Port < 1
            || address.PathAndQuery != "/" || address.UserInfo.Length != 0 || address.Fragment.Length != 0)
            throw new IOException("The Java agent endpoint is unavailable.");

        // Setting the proxy to null makes the socket connect straight to the loopback address.
        _socket.Options.Proxy = null;
        await _socket.ConnectAsync(address, ct).ConfigureAwait(false);
        // The reply to authenticate is ignored, but an error reply throws inside SendAsync, so a
        // rejected token fails the connect before _port is set.
        await SendAsync("rpc.authenticate", new { token = descriptor.OwnerToken }, ct).ConfigureAwait(false);
        _port = address.Port;
    }

    /// <summary>
    /// No missing-method allowance is given here, so an error reply throws instead of returning
    /// false.
    /// </summary>
    public async Task<bool> IsReadyAsync(CancellationToken ct)
    {
        JsonElement result = await SendAsync(Interface + "status", new { }, ct).ConfigureAwait(false);
        return result.GetString() == "ready";
    }

    public async Task<bool> IsTravelReadyAsync(Guid travelId, CancellationToken ct)
    {
        // Because a missing method is allowed, an agent without travelStatus yields JSON null.
        // GetString then gives null, so the method returns false.
        JsonElement result = await SendAsync(Interface + "travelStatus", new { travelId }, ct, true).ConfigureAwait(false);
        return result.GetString() == "ready";
    }

    public async Task<string?> GetProjectPalUrlAsync(CancellationToken ct)
    {
        JsonElement result = await SendAsync("project-pal.launcher.openBrowser", new { }, ct, true)
            .ConfigureAwait(false);
        // A null result covers both an explicit null answer and a missing method.
        if (result.ValueKind == JsonValueKind.Null)
            return null;

        // Requires an object with an integer port from 1 to 65535 and a ticket of exactly 43
        // characters from A–Z, a–z, 0–9, '_' and '-'. Anything else throws.
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("port", out JsonElement portProp)
            || portProp.ValueKind != JsonValueKind.Number || !portProp.TryGetInt32(out int port)
            || port is < 1 or > 65535
            || !result.TryGetProperty("ticket", out JsonElement ticketProp)
            || ticketProp.ValueKind != JsonValueKind.String
            || ticketProp.GetString() is not { } ticket
            || !Regex.IsMatch(ticket, @"\A[A-Za-z0-9_-]{43}\z"))
            throw new IOException("The Java agent returned an invalid ProjectPal handoff.");

        return FormattableString.Invariant($"http://127.0.0.1:{port}/#ipcPort={_port}&ticket={ticket}");
    }

    public async Task<string?> JoinAsync(
        string host,
        int port,
        string username,
        string password,
        DateTimeOffset expiresAt,
        Guid? travelId,
        CancellationToken ct)
    {
        // Each join gets a new requestId of 32 hex digits ("N" format) and an expiry in Unix
        // milliseconds. travelId is added only when one is given.
        var p = new Dictionary<string, object?>
        {
            ["requestId"] = Guid.NewGuid().ToString("N"),
            ["expiresAt"] = expiresAt.ToUnixTimeMilliseconds(),
            ["host"] = host,
            ["port"] = port,
            ["username"] = username,
            ["password"] = password,
        };
        if (travelId is { } id)
            p["travelId"] = id;
        JsonElement result = await SendAsync(Interface + "join", p, ct).ConfigureAwait(false);
        // GetString returns null for a JSON null result and throws for any non-string value.
        return result.GetString();
    }

    private async Task<JsonElement> SendAsync(string method, object parameters, CancellationToken ct, bool allowMissingMethod = false)
    {
        // The id is taken before sending, and the reply is matched against it.
        int id = ++_nextId;
        // The anonymous member @params serializes as "params", the JSON-RPC field name.
        byte[] request = JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", id, method, @params = parameters });
        // The request bytes can hold the token or password, so the buffer is zeroed after the
        // send, whether or not the send succeeds.
        try { await _socket.SendAsync(request, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { Array.Clear(request); }

        // Frames are read in 8 KiB chunks. A whole message may not exceed 32 KiB, and any non-text
        // frame, including close, throws.
        byte[] buffer = new byte[8192];
        using MemoryStream message = new();
        while (true)
        {
            ValueWebSocketReceiveResult received = await _socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (received.MessageType != WebSocketMessageType.Text || message.Length + received.Count > 32 * 1024)
                throw new IOException("The Java agent returned an invalid response.");
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
                continue;

            using JsonDocument response = JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
            JsonElement root = response.RootElement;
            // A message without a numeric id, or with another request's id, is discarded, and
            // reading continues.
            if (root.TryGetProperty("id", out JsonElement responseId) && responseId.ValueKind == JsonValueKind.Number
                && responseId.GetInt32() == id)
            {
                if (root.TryGetProperty("result", out JsonElement result))
                    return result.Clone();
                // -32601 is the JSON-RPC "method not found" code. It becomes a JSON null only when
                // the caller allows a missing method, and every other error throws.
                if (allowMissingMethod && root.TryGetProperty("error", out JsonElement error)
                    && error.TryGetProperty("code", out JsonElement code) && code.GetInt32() == -32601)
                    return JsonSerializer.SerializeToElement<object?>(null);
                throw new IOException("The Java agent rejected the launcher request.");
            }
            // The buffer is reset so the next message is read from empty.
            message.SetLength(0);
        }
    }

    public void Dispose() => _socket.Dispose();
}
