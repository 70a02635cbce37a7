// Stand-in for the game portal's HTTP API (a plain stand-in for the game's server, not a rebuild
// of it), used for tests and tries. This file: the legacy contract under /api/v1 (enums as camelCase strings).
using System.Text.Json;

namespace GaldaRia.Stubs.PortalServer;

public sealed record PlayerPick(Guid PlayerId);

static class Legacy
{
    const int PageSize = 12;
    internal static readonly object ServerInfo = new { host = "127.0.0.1", port = 16261, portRange = "16261-16262", password = "stub-server-pass" };

    static object Player(HttpContext c, World w, Account a) => new
    {
        playerId = a.Id, username = a.UserName, a.Password, type = a.C is null ? "staff" : "character",
        characterId = a.C?.Id, characterName = a.C?.Name, characterStatus = a.C?.Status, characterImageUrl = Portal.Img(c, a.C),
        isOnlineNow = a.C is { } x && w.IsOnline(x), lastPlayedAt = a.C is null ? (DateTime?)null : World.Played,
        unavailableReasons = World.Reasons(a), canUseCredentials = a.Usable,
    };

    static object Summary(HttpContext c, World w, Chr x) => new
    {
        characterId = x.Id, x.Name, x.Pronouns, x.Age, x.PlayStyle, x.Status, imageUrl = Portal.Img(c, x),
        isOnlineNow = w.IsOnline(x), lastPlayedAt = w.IsOnline(x) ? DateTime.UtcNow : World.Played,
    };

    // What CharacterDetail and PublicCharacterDetail share, plus the fields of one of them.
    static IResult Detail(HttpContext c, Chr x, object more)
    {
        var (bg, pers, look) = World.Bio(x);
        var o = JsonSerializer.SerializeToNode(new
        {
            characterId = x.Id, x.Name, x.Pronouns, x.Birthday, x.Age, x.PlayStyle, x.Status, background = bg, personality = pers,
            appearance = look, imageUrl = Portal.Img(c, x), createdAt = World.Created(x), approvedAt = World.Approved(x),
            skills = World.Skills(x), stats = World.Stats(x), x.HeightCm,
        }, World.J)!.AsObject();
        foreach (var (k, v) in JsonSerializer.SerializeToNode(more, World.J)!.AsObject().ToList()) o[k] = v?.DeepClone();
        return Results.Json(o);
    }

    // The caller's QueueMe: sessionState from the shared entry's status, none without one.
    static IResult Me(HttpContext c, World w, Member m)
    {
        var e = w.Queue.GetValueOrDefault(m.DiscordId);
        var st = e?.Status switch
        {
            null => "none", "Waiting" or "Provisioning" => "queued", "Ready" or "Reconnecting" => "joining", "Connected" => "online", _ => "leaving",
        };
        var a = e is null ? null : w.Acct(e.AccountId);
        return Results.Json(new
        {
            inQueue = st == "queued", hasActiveSession = st is "joining" or "online" or "leaving", sessionState = st,
            // The launcher counts five minutes from joinGameTime.
            position = e?.Position ?? 0, joinAt = e?.JoinedAt,
            joinGameTime = st == "joining" ? e!.ExpiresAt?.AddMinutes(-5) : null,
            leaveGameTime = (DateTimeOffset?)null, didSwapFromPlayer = e?.DidSwap ?? false, didExtendLoginChance = e?.DidExtend ?? false,
            dropBacksUsedThisSession = e?.DropBacks ?? 0,
            selectedPlayer = a is null ? null : new
            {
                playerId = a.Id, username = a.UserName, a.Password, type = a.C is null ? "staff" : "character", isOnlineNow = st == "online",
                isCreated = true, characterId = a.C?.Id, characterName = a.C?.Name, characterImageUrl = Portal.Img(c, a.C),
            },
            serverInfo = ServerInfo,
        });
    }

    public static void Map(WebApplication app, World w)
    {
        var g = app.MapGroup("/api/v1");
        g.MapGet("/me", (HttpContext c) => w.Authed(c, m => Results.Json(new
        {
            discordId = m.DiscordId, username = m.Name, avatar = (string?)null, isStaff = m.Staff,
            staffAccessLevel = m.Staff ? "admin" : "none", isBanned = false, isRestricted = false, avatarUrl = Portal.Avatar(c, m.DiscordId),
        })));
        g.MapGet("/me/players", (HttpContext c) => w.Authed(c, m =>
            Results.Json(w.Accounts.Where(a => a.Member == m.DiscordId).Select(a => Player(c, w, a)).ToArray())));
        g.MapGet("/me/characters/{id:guid}", (HttpContext c, Guid id) => w.Authed(c, m =>
            w.Accounts.Find(a => a.Member == m.DiscordId && a.C?.Id == id) is { C: { } x } a
                ? Detail(c, x, new { player = new { playerId = a.Id, username = a.UserName, hoursPlayed = x.Age * 3.0, lastPlayedAt = World.Played, isOnlineNow = w.IsOnline(x), inGameName = x.Name } })
                : Portal.Msg(404, "No such character.")));

        // Queue on the first server; refusals are 4xx with a {message}.
        g.MapGet("/queue", (HttpContext c) => w.Authed(c, _ =>
        {
            var s = w.Servers[0];
            var n = w.QueueLength(s);
            return Results.Json(new
            {
                length = n, openSpots = Math.Max(0, s.Capacity - w.OnlineOn(s)), averageWaitSeconds = 90.0 * n, maxWaitSeconds = 180.0 * n,
                estimatedWaitSeconds = 90.0 * n,
            });
        }));
        g.MapGet("/queue/me", (HttpContext c) => w.Authed(c, m => Me(c, w, m)));
        g.MapPost("/queue/join", (HttpContext c, PlayerPick b) => w.Authed(c, m =>
        {
            var (a, s) = (w.Acct(b.PlayerId), w.Servers[0]);
            if (w.CannotJoin(m.DiscordId, a, s) is { } no) return Portal.Msg(no.Code, no.Message);
            w.Join(m.DiscordId, a!, s);
            return Me(c, w, m);
        }));
        g.MapPost("/queue/leave", (HttpContext c) => w.Authed(c, m =>
        {
            if (!w.Queue.ContainsKey(m.DiscordId)) return Portal.Msg(409, "You are not in the queue.");
            w.Leave(m.DiscordId);
            return Me(c, w, m);
        }));
        g.MapPost("/queue/swap", (HttpContext c, PlayerPick b) => w.Authed(c, m =>
        {
            var a = w.Acct(b.PlayerId);
            if (!w.Queue.TryGetValue(m.DiscordId, out var e)) return Portal.Msg(409, "You are not in the queue.");
            if (a is null || a.Member != m.DiscordId || !a.Usable) return Portal.Msg(403, "That login cannot be used.");
            if (e.DidSwap || e.AccountId == a.Id) return Portal.Msg(409, "You cannot swap now.");
            w.Queue[m.DiscordId] = e with { AccountId = a.Id, DidSwap = true };
            return Me(c, w, m);
        }));
        g.MapPost("/queue/extend-login", (HttpContext c) => w.Authed(c, m =>
        {
            if (w.Queue.GetValueOrDefault(m.DiscordId) is not { Status: "Ready", DidExtend: false }) return Portal.Msg(409, "You cannot extend your login now.");
            w.Extend(m.DiscordId);
            return Me(c, w, m);
        }));
        g.MapPost("/queue/drop-back", (HttpContext c) => w.Authed(c, m =>
        {
            if (w.Queue.GetValueOrDefault(m.DiscordId) is not { Status: "Waiting" or "Provisioning" or "Ready", DropBacks: < 3 })
                return Portal.Msg(409, "You cannot drop back now.");
            w.DropBack(m.DiscordId, 1);
            return Me(c, w, m);
        }));

        g.MapGet("/server", (HttpContext c) => w.Authed(c, _ => Results.Json(ServerInfo)));
        g.MapGet("/server/status", (HttpContext c) => w.Authed(c, _ =>
        {
            var s = w.Servers[0];
            var on = s.Enabled && s.WorldReady && s.State == "Running";
            return Results.Json(new
            {
                state = Array.IndexOf(World.States, s.State), isOnline = on, isOffline = !on, isRestarting = s.State == "Restarting",
                needsReboot = false, canStaffLogin = s.WorldReady, canPlayersLogin = on, dropBackMinutes = 5, maxDropBacksPerSession = 3,
            });
        }));

        g.MapGet("/characters/online", (HttpContext c) => w.Authed(c, _ =>
            Results.Json(w.Chars.Where(x => World.Public(x) && w.IsOnline(x)).Select(x => Summary(c, w, x)).ToArray())));
        g.MapGet("/characters", (HttpContext c, string? search, int? page, bool? onlyOnline, bool? graveyard, int? minAge, int? maxAge, string? playStyle) =>
            w.Authed(c, _ =>
            {
                var hits = w.Find(search, graveyard == true, playStyle, null)
                    .Where(x => (onlyOnline != true || w.IsOnline(x)) && (minAge is null || x.Age >= minAge) && (maxAge is null || x.Age <= maxAge)).ToList();
                var p = Math.Max(1, page ?? 1);
                return Results.Json(new
                { page = p, pageSize = PageSize, total = hits.Count, results = hits.Skip((p - 1) * PageSize).Take(PageSize).Select(x => Summary(c, w, x)).ToArray() });
            }));
        g.MapGet("/characters/{id:guid}", (HttpContext c, Guid id) => w.Authed(c, _ =>
            w.Chars.FirstOrDefault(x => x.Id == id && World.Public(x)) is { } x
                ? Detail(c, x, new
                {
                    graveyardedAt = World.Graveyarded(x), graveyardStory = x.Story, isOnlineNow = w.IsOnline(x), hoursPlayed = x.Age * 3.0,
                    lastPlayedAt = World.Played, inGameName = x.Name, discordUsername = w.Mem(w.OwnerOf(x)!.Member)?.Name,
                })
                : Portal.Msg(404, "No such character.")));
    }
}
