// Stand-in for the game portal's HTTP API (a plain stand-in for the game's server, not a rebuild
// of it), used for tests and tries. This file: start-up, device flow and tokens, images, the
// update feed and the /__stub/ control surface the launcher never calls.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaRia.Stubs.PortalServer;

public static class Portal
{
    // A valid 1×1 PNG, served for every picture and avatar.
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    // The update feed keeps Velopack's own property names (no camelCase), made once for every request.
    static readonly JsonSerializerOptions Feed = new();

    // Port from the first argument or <c>--port N</c>; 5101 by default.
    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--port");
        var arg = i >= 0 ? args.ElementAtOrDefault(i + 1) : args.FirstOrDefault();
        var app = Create(int.TryParse(arg, out var port) ? port : 5101);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"PortalServer stand-in on {string.Join(", ", app.Urls)}"));
        app.Run();
    }

    // Builds the stand-in on 127.0.0.1 only (port 0 = any free port; read app.Urls after start).
    public static WebApplication Create(int port)
    {
        var b = WebApplication.CreateBuilder(new WebApplicationOptions
        { ApplicationName = typeof(Portal).Assembly.GetName().Name, ContentRootPath = AppContext.BaseDirectory });
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        b.Logging.ClearProviders().AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
        var app = b.Build();
        var w = new World();

        // Request log for assertions; the control surface itself is left out.
        app.Use(async (c, next) =>
        {
            if (!c.Request.Path.StartsWithSegments("/__stub"))
                lock (w)
                {
                    var r = new Req(c.Request.Method, $"{c.Request.Path}{c.Request.QueryString}", c.Request.Headers.UserAgent.ToString(),
                        c.Request.Headers.Authorization.Count > 0);
                    w.Log.Add(r);
                    if (w.Log.Count > 500) w.Log.RemoveAt(0);
                    // Set before the headers leave, so a client never sees its answer before the log does.
                    c.Response.OnStarting(() => { lock (w) r.Status = c.Response.StatusCode; return Task.CompletedTask; });
                }
            await next();
        });

        MapAuth(app, w);
        Legacy.Map(app, w);
        Wlp.Map(app, w);
        MapControl(app, w);
        app.MapGet("/images/{**rest}", () => Results.Bytes(Png, "image/png"));
        // Update feed: each published release as a full package, in the form Velopack reads. The
        // stand-in holds no package file, so downloading one answers 404.
        app.MapGet("/releases/releases.{channel}.json", (string channel) =>
        {
            lock (w)
                return Results.Json(new { Assets = w.Releases.Select(r => new
                {
                    PackageId = "GaldaRia", r.Version, Type = "Full", FileName = $"GaldaRia-{r.Version}-full.nupkg",
                    NotesMarkdown = r.Notes
                }) }, Feed);
        });
        return app;
    }

    internal static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    internal static string? Img(HttpContext c, Chr? x) => x?.PictureId is { } p ? $"{Base(c)}/images/characters/{p:D}.png" : null;
    internal static string Avatar(HttpContext c, string id) => $"{Base(c)}/images/avatars/{id}.png";
    internal static IResult Msg(int code, string message) => Results.Json(new { message }, statusCode: code);
    static IResult OAuth(string error) => Results.Json(new { error, error_description = error.Replace('_', ' ') }, statusCode: 400);
    static string Body(JsonObject? b, string key) => b?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    // Runs f under the state lock for the member behind a known, unexpired bearer token; else 401.
    internal static IResult Authed(this World w, HttpContext c, Func<Member, IResult> f)
    {
        var h = c.Request.Headers.Authorization.ToString();
        lock (w)
        {
            var ok = h.StartsWith("Bearer ") && w.Access.TryGetValue(h[7..], out var t) && t.Expires > DateTimeOffset.UtcNow;
            return ok && w.Mem(w.Access[h[7..]].Member) is { } m ? f(m) : Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }
    }

    static IResult Tokens(World w, string member)
    {
        var (a, r) = ("at_" + Guid.NewGuid().ToString("N"), "rt_" + Guid.NewGuid().ToString("N"));
        w.Access[a] = (member, DateTimeOffset.UtcNow.AddSeconds(w.Lifetime));
        w.Refresh[r] = member;
        return Results.Json(new { access_token = a, refresh_token = r, token_type = "Bearer", expires_in = w.Lifetime });
    }

    // Device flow, refresh with rotation, and revoke, under both prefixes.
    static void MapAuth(WebApplication app, World w)
    {
        foreach (var p in new[] { "/api/v1", "/api/launcher/v1" })
        {
            app.MapPost(p + "/device/code", (HttpContext c) =>
            {
                const string abc = "BCDFGHJKLMNPQRSTVWXZ";
                var u = new string(Enumerable.Range(0, 9).Select(i => i == 4 ? '-' : abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray());
                var d = new Device(Guid.NewGuid().ToString("N"), u, DateTimeOffset.UtcNow.AddSeconds(600));
                lock (w) w.Devices[d.Code] = d;
                var uri = Base(c) + "/device";
                return Results.Json(new
                {
                    device_code = d.Code, user_code = u, verification_uri = uri,
                    verification_uri_complete = $"{uri}?user_code={u}", expires_in = 600, interval = 1,
                });
            });
            app.MapPost(p + "/device/token", (JsonObject? body) =>
            {
                lock (w)
                {
                    if (Body(body, "grant_type") != "urn:ietf:params:oauth:grant-type:device_code") return OAuth("unsupported_grant_type");
                    if (!w.Devices.TryGetValue(Body(body, "device_code"), out var d)) return OAuth("invalid_grant");
                    if (w.SlowDown) { w.SlowDown = false; return OAuth("slow_down"); }
                    if (DateTimeOffset.UtcNow >= d.Expires) return OAuth("expired_token");
                    if (d.State == "denied") return OAuth("access_denied");
                    if (d.State != "approved") return OAuth("authorization_pending");
                    w.Devices.Remove(d.Code); // a code is good for one token pair
                    return Tokens(w, d.Member);
                }
            });
            // Rotation: the old refresh token dies with every use.
            app.MapPost(p + "/auth/refresh", (JsonObject? body) =>
            {
                lock (w) return w.Refresh.Remove(Body(body, "refresh_token"), out var m) ? Tokens(w, m) : OAuth("invalid_grant");
            });
            app.MapPost(p + "/auth/revoke", (JsonObject? body) =>
            {
                lock (w) w.Refresh.Remove(Body(body, "refresh_token"));
                return Results.Ok();
            });
        }

        // Verification page: visiting it approves the code (so an opener that just fetches the URL signs in).
        app.MapGet("/device", (string? user_code, string? member) => Results.Content("<!doctype html><title>Portal stand-in</title><p>"
            + (user_code is null ? "Enter the code shown in the launcher." : Approve(w, user_code, member) ? "Approved. You can close this window."
            : "Unknown or used code.") + "</p>", "text/html"));
    }

    // Changes the device code with this user code under the lock; false when there is none.
    static bool OnCode(World w, string user, Action<Device> f)
    {
        lock (w)
        {
            if (w.Devices.Values.FirstOrDefault(d => d.User.Equals(user, StringComparison.OrdinalIgnoreCase)) is not { } d) return false;
            f(d);
            return true;
        }
    }

    static bool Approve(World w, string user, string? member) =>
        w.Mem(member ?? World.Ann) is { } m && OnCode(w, user, d => (d.State, d.Member) = ("approved", m.DiscordId));

    // Knobs for tests and tries, under a prefix the launcher never calls.
    static void MapControl(WebApplication app, World w)
    {
        var s = app.MapGroup("/__stub");
        IResult Code(string user, Action<Device> f) => OnCode(w, user, f) ? Results.Ok() : Msg(404, "Unknown user code.");
        s.MapPost("/device/{user}/approve", (string user, string? member) =>
            Approve(w, user, member) ? Results.Ok() : Msg(404, "Unknown user code or member."));
        s.MapPost("/device/{user}/deny", (string user) => Code(user, d => d.State = "denied"));
        s.MapPost("/device/{user}/expire", (string user) => Code(user, d => d.Expires = DateTimeOffset.UtcNow.AddSeconds(-1)));
        s.MapPost("/device/slow-down", () => { lock (w) w.SlowDown = true; return Results.Ok(); });

        s.MapPost("/tokens/expire-access", () => { lock (w) w.Access.Clear(); return Results.Ok(); });
        s.MapPost("/tokens/revoke-all", () => { lock (w) w.Refresh.Clear(); return Results.Ok(); });
        s.MapPost("/tokens/lifetime", (int seconds) => { lock (w) w.Lifetime = seconds; return Results.Ok(); });

        s.MapPost("/queue/{member}/advance", (string member) =>
        {
            lock (w) return w.Advance(member) is { } e ? Results.Json(e) : Msg(404, "No queue entry.");
        });
        // Merges fields into the member's entry; with none, starts one for its first usable login on the first server.
        s.MapPost("/queue/{member}/set", (string member, JsonObject body) =>
        {
            lock (w)
            {
                if (w.Mem(member) is null) return Msg(404, "Unknown member.");
                var e = w.Queue.GetValueOrDefault(member) ?? new(Guid.NewGuid(), w.Accounts.First(a => a.Member == member && a.Usable).Id,
                    w.Servers[0].ServerId, "Waiting", 1, DateTimeOffset.UtcNow);
                return Results.Json(w.Queue[member] = World.Merge(e, body));
            }
        });
        // One status object or an array of them, matched on serverId.
        s.MapPost("/servers/set", (JsonNode body) =>
        {
            lock (w)
            {
                foreach (var o in body is JsonArray a ? a.OfType<JsonObject>() : new[] { body.AsObject() })
                {
                    var i = w.Servers.FindIndex(x => o["serverId"] is JsonValue v && v.TryGetValue(out Guid g) && x.ServerId == g);
                    if (i < 0) return Msg(404, "Unknown serverId.");
                    w.Servers[i] = World.Merge(w.Servers[i], o);
                }
                return Results.Json(w.Servers);
            }
        });
        s.MapPost("/releases", (string version, string? notes) => { lock (w) w.Releases.Add((version, notes ?? "")); return Results.Ok(); });
        s.MapGet("/requests", () => { lock (w) return Results.Json(w.Log.ToArray()); });
        s.MapPost("/reset", () => { lock (w) w.Reset(); return Results.Ok(); });
    }
}
