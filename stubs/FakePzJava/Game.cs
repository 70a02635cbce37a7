// Stand-in for Project Zomboid's Java runtime with its launcher-join agent (a plain stand-in, not
// a rebuild of the game), used for tests and tries. Started as <game>/jre64/bin/java with the JVM
// command line the launcher builds, it writes <configDir>/ipc/client.json and answers the
// launcher's JSON-RPC calls over a WebSocket on 127.0.0.1. `--lay-out <dataHome> <bundleDir>`
// builds the fixture tree instead (Fixture.cs).
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GaldaRia.Stubs.FakePzJava;

public static class Game
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static readonly string Token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    static readonly Lock JoinLog = new();
    static string ipc = "";
    static string? pal;
    static int port;

    public static async Task<int> Main(string[] args)
    {
        if (args is ["--lay-out", var dataHome, var bundleDir])
        {
            Console.WriteLine(Fixture.LayOut(dataHome, bundleDir));
            return 0;
        }
        // Unknown JVM flags, -cp and the main class are ignored; only the agent's two properties count.
        string? Prop(string name) =>
            args.LastOrDefault(a => a.StartsWith($"-D{name}="))?[(name.Length + 3)..];
        if (Prop("wasteland.configDir") is not { Length: > 0 } config)
        {
            Console.Error.WriteLine("FakePzJava: -Dwasteland.configDir=<dir> is required.");
            return 2;
        }
        ipc = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(config), "ipc")).FullName;
        pal = Prop("wasteland.projectPalAssets");

        // Args are not handed to the host: "-Xmx4g" would break its command-line config.
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0));
        var app = b.Build();
        var stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            if (ctx.WebSockets.IsWebSocketRequest && ctx.Request.Path == "/")
                await Serve(await ctx.WebSockets.AcceptWebSocketAsync(), stopping);
            else await next();
        });
        // Project Pal's page: index.html at GET / on the same port.
        if (pal is not null && Directory.Exists(pal))
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(pal)) });
        await app.StartAsync();
        port = new Uri(app.Urls.First()).Port;

        // The descriptor appears whole (temp file, then rename), as the launcher may read it any time.
        var descriptor = Path.Combine(ipc, "client.json");
        File.WriteAllText(descriptor + ".tmp", JsonSerializer.Serialize(new
        {
            schemaVersion = 1, side = "client", protocolVersion = "1.0.0",
            url = $"ws://127.0.0.1:{port}/", pid = Environment.ProcessId, ownerToken = Token,
        }));
        File.Move(descriptor + ".tmp", descriptor, true);
        Console.WriteLine($"FakePzJava: ws://127.0.0.1:{port}/ pid {Environment.ProcessId}");

        // SIGTERM stops the host; the descriptor goes with it.
        await app.WaitForShutdownAsync();
        File.Delete(descriptor);
        return 0;
    }

    // One connection: text requests in, one reply each; authenticate must come first.
    static async Task Serve(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var authed = false;
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                int n = 0;
                ValueWebSocketReceiveResult r;
                do { r = await ws.ReceiveAsync(buffer.AsMemory(n), ct); n += r.Count; }
                while (!r.EndOfMessage && n < buffer.Length);
                if (r.MessageType == WebSocketMessageType.Close || !r.EndOfMessage)
                {
                    await ws.CloseAsync(r.EndOfMessage ? WebSocketCloseStatus.NormalClosure
                        : WebSocketCloseStatus.MessageTooBig, null, ct);
                    return;
                }
                if (Handle(buffer.AsMemory(0, n), ref authed) is { } reply)
                    await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, ct);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    static object? Handle(ReadOnlyMemory<byte> json, ref bool authed)
    {
        JsonElement request;
        try { using var doc = JsonDocument.Parse(json); request = doc.RootElement.Clone(); }
        catch (JsonException) { return Error(null, -32700, "Parse error."); }
        if (request.ValueKind != JsonValueKind.Object || !request.TryGetProperty("id", out var id))
            return null; // notifications get no reply
        var method = Str(request, "method");
        request.TryGetProperty("params", out var p);
        if (method == "rpc.authenticate")
            return (authed = Str(p, "token") == Token) ? Result(id, true) : Error(id, -32001, "Invalid token.");
        if (!authed)
            return Error(id, -32001, "Not authenticated.");
        return method switch
        {
            "wl-launcher-join.client.status" => Result(id, Clock.ElapsedMilliseconds >= ReadyAfterMs ? "ready" : "starting"),
            "wl-launcher-join.client.travelStatus" => TravelReady(Str(p, "travelId"))
                ? Result(id, "ready") : Error(id, -32601, "Travel not ready."),
            "wl-launcher-join.client.join" => Join(id, p),
            // 32 random bytes are exactly 43 base64url characters.
            "project-pal.launcher.openBrowser" when pal is not null =>
                Result(id, new { port, ticket = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)) }),
            _ => Error(id, -32601, "Method not found."),
        };
    }

    static long ReadyAfterMs =>
        long.TryParse(Environment.GetEnvironmentVariable("FAKE_PZ_READY_AFTER_MS"), out var ms) ? ms : 1500;

    // Ready once <ipc>/travel-ready exists; if it holds an id, only for that travel.
    static bool TravelReady(string? travelId)
    {
        var file = Path.Combine(ipc, "travel-ready");
        if (!File.Exists(file)) return false;
        var wanted = File.ReadAllText(file).Trim();
        return wanted.Length == 0 || string.Equals(wanted, travelId, StringComparison.OrdinalIgnoreCase);
    }

    // Records each accepted join as one compact JSON line in <ipc>/joins.log, for assertions.
    static object Join(JsonElement id, JsonElement p)
    {
        bool Num(string name) => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number;
        if (Str(p, "requestId") is null || Str(p, "host") is null || Str(p, "username") is null
            || Str(p, "password") is null || !Num("port") || !Num("expiresAt"))
            return Error(id, -32602, "Invalid params.");
        lock (JoinLog) File.AppendAllText(Path.Combine(ipc, "joins.log"), JsonSerializer.Serialize(p) + "\n");
        return Result(id, "accepted");
    }

    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    static object Result(JsonElement id, object result) => new { jsonrpc = "2.0", id, result };

    static object Error(JsonElement? id, int code, string message) =>
        new { jsonrpc = "2.0", id, error = new { code, message } };
}
