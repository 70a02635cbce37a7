// Stand-in for the game portal's HTTP API (a plain stand-in for the game's server, not a rebuild
// of it), used for tests and tries. This file: the WLP contract under /api/launcher/v1.
namespace GaldaRia.Stubs.PortalServer;

public sealed record WlpJoin(Guid AccountId, Guid ServerId);
public sealed record WlpDrop(int Positions);

static class Wlp
{
    const int PageSize = 24;

    static object Entry(World w, Entry e)
    {
        var a = w.Acct(e.AccountId);
        return new
        {
            e.Id, e.AccountId, accountType = a is { C: null } ? "Staff" : "Character", accountName = a?.Label ?? "",
            loginName = a?.UserName ?? "", serverName = w.Srv(e.ServerId)?.Name ?? "", e.Status, e.Position, e.JoinedAt,
            e.ExpiresAt, e.Paused, e.CanLeave, e.ServerId, e.Message, e.LinkedTravelId, e.CanDropBack, e.CanExtendLogin,
            e.MaxDropBackPositions,
        };
    }

    static object Summary(HttpContext c, Chr x) => new
    { x.Id, x.Name, x.SeasonId, playstyle = x.PlayStyle, pictureUrl = Portal.Img(c, x), graveyardedAt = World.Graveyarded(x) };

    static string Pascal(string s) => char.ToUpperInvariant(s[0]) + s[1..];

    public static void Map(WebApplication app, World w)
    {
        var g = app.MapGroup("/api/launcher/v1");
        g.MapGet("/me", (HttpContext c) => w.Authed(c, m => Results.Json(new
        { discordUserId = m.DiscordId, displayName = m.Name, avatarUrl = Portal.Avatar(c, m.DiscordId), isStaff = m.Staff })));

        // Logins with the servers each may queue for; a character meets a server's role only in its own season.
        g.MapGet("/accounts", (HttpContext c) => w.Authed(c, m => Results.Json(new
        {
            accounts = w.Accounts.Where(a => a.Member == m.DiscordId).Select(a => new
            {
                a.Id, type = a.C is null ? "Staff" : "Character", a.Label, loginName = a.Login, characterId = a.C?.Id,
                canUseCredentials = a.Usable,
                servers = w.Servers.Select(s => new
                {
                    id = s.ServerId, s.Name, s.Enabled, meetsQueueRole = a.C is null || a.C.SeasonId == s.SeasonId, s.SeasonId,
                    seasonName = w.Seasons.Find(z => z.Id == s.SeasonId)?.Name,
                    queueUnavailableReason = !s.Enabled ? "This server is closed." : a.C is { } x && x.SeasonId != s.SeasonId ? "Another season." : null,
                }).ToArray(),
                seasonId = a.C?.SeasonId, seasonName = w.Seasons.Find(z => z.Id == a.C?.SeasonId)?.Name, pictureId = a.C?.PictureId,
                unavailableReasons = World.Reasons(a),
            }).ToArray(),
            seasons = w.Seasons.ToArray(),
        })));
        g.MapGet("/my-characters/{id:guid}", (HttpContext c, Guid id) => w.Authed(c, m =>
        {
            if (w.Accounts.Find(a => a.Member == m.DiscordId && a.C?.Id == id)?.C is not { } x) return Portal.Msg(404, "No such character.");
            var (bg, pers, look) = World.Bio(x);
            return Results.Json(new
            {
                x.Id, x.Name, x.Birthday, playstyle = x.PlayStyle, background = bg, personality = pers, appearance = look,
                x.PictureId, status = Pascal(x.Status), x.Pronouns, x.Age, x.HeightCm,
            });
        }));
        // Pictures need no token (the image cache sends none).
        g.MapGet("/my-character-pictures/{id:guid}", (Guid id) =>
        {
            lock (w) return w.Chars.Any(x => x.PictureId == id) ? Results.Bytes(Portal.Png, "image/png") : Results.NotFound();
        });
        g.MapGet("/characters/{id:guid}/picture", (Guid id) =>
        {
            lock (w) return w.Chars.Any(x => x.Id == id && x.PictureId is not null) ? Results.Bytes(Portal.Png, "image/png") : Results.NotFound();
        });

        // Queue: the caller's one entry, or the literal null.
        g.MapGet("/queue", (HttpContext c) => w.Authed(c, m =>
            w.Queue.TryGetValue(m.DiscordId, out var e) ? Results.Json(Entry(w, e)) : Results.Text("null", "application/json")));
        g.MapPost("/queue", (HttpContext c, WlpJoin b) => w.Authed(c, m =>
        {
            var (a, s) = (w.Acct(b.AccountId), w.Srv(b.ServerId));
            if (w.CannotJoin(m.DiscordId, a, s) is { } no) return Portal.Msg(no.Code, no.Message);
            if (a!.C is { } x && x.SeasonId != s!.SeasonId) return Portal.Msg(403, "This character belongs to another season.");
            return Results.Json(Entry(w, w.Join(m.DiscordId, a, s!)));
        }));
        g.MapDelete("/queue", (HttpContext c) => w.Authed(c, m =>
        {
            if (!w.Queue.TryGetValue(m.DiscordId, out var e)) return Portal.Msg(404, "You have no queue entry.");
            if (!e.CanLeave) return Portal.Msg(409, "This entry cannot be left right now.");
            w.Leave(m.DiscordId);
            return Results.NoContent();
        }));

        IResult On(HttpContext c, Guid id, Func<Member, Entry, IResult> f) => w.Authed(c, m =>
            w.Queue.TryGetValue(m.DiscordId, out var e) && e.Id == id ? f(m, e) : Portal.Msg(404, "No such queue entry."));
        // Launch (Ready, or Reconnecting after a drop-out) hands out the login and marks the entry Connected.
        g.MapPost("/queue/{id:guid}/launch", (HttpContext c, Guid id) => On(c, id, (m, e) =>
        {
            if (e.Status is not ("Ready" or "Reconnecting")) return Portal.Msg(409, "Your login window is not open yet.");
            var a = w.Acct(e.AccountId)!;
            w.Queue[m.DiscordId] = World.Connected(e);
            return Results.Json(new
            { host = "127.0.0.1", port = 16261, username = a.UserName, password = a.Password, expiresAt = e.ExpiresAt ?? DateTimeOffset.UtcNow.AddMinutes(5) });
        }));
        g.MapPost("/queue/{id:guid}/drop-back", (HttpContext c, Guid id, WlpDrop b) => On(c, id, (m, e) =>
            !e.CanDropBack ? Portal.Msg(409, "You cannot drop back now.")
            : b.Positions < 1 || b.Positions > e.MaxDropBackPositions ? Portal.Msg(400, $"Drop back 1 to {e.MaxDropBackPositions} places.")
            : Results.Json(Entry(w, w.DropBack(m.DiscordId, b.Positions)))));
        g.MapPost("/queue/{id:guid}/extend-login", (HttpContext c, Guid id) => On(c, id, (m, e) =>
            e is { Status: "Ready", CanExtendLogin: true } ? Results.Json(Entry(w, w.Extend(m.DiscordId)))
            : Portal.Msg(409, "You cannot extend your login now.")));

        g.MapGet("/servers", (HttpContext c) => w.Authed(c, _ => Results.Json(w.Servers.Select(s => new
        {
            s.ServerId, s.Enabled, s.State, s.WorldReady, onlineCount = w.OnlineOn(s), s.Capacity, queueLength = w.QueueLength(s), s.QueueCapacity,
        }).ToArray())));

        g.MapGet("/characters/online", (HttpContext c, Guid? seasonId, Guid? serverId) => w.Authed(c, _ =>
        {
            var serverSeason = serverId is { } sid ? w.Srv(sid)?.SeasonId ?? Guid.Empty : (Guid?)null;
            return Results.Json(w.Chars.Where(x => World.Public(x) && w.IsOnline(x) && (seasonId is null || x.SeasonId == seasonId)
                && (serverSeason is null || x.SeasonId == serverSeason)).Select(x => Summary(c, x)).ToArray());
        }));
        g.MapGet("/characters", (HttpContext c, string? search, int? page, Guid? seasonId, string? state, string? playstyle) => w.Authed(c, _ =>
        {
            var hits = w.Find(search, string.Equals(state, "graveyard", StringComparison.OrdinalIgnoreCase), playstyle, seasonId).ToList();
            var p = Math.Max(1, page ?? 1);
            return Results.Json(new
            { items = hits.Skip((p - 1) * PageSize).Take(PageSize).Select(x => Summary(c, x)).ToArray(), total = hits.Count, page = p, pageSize = PageSize });
        }));
        g.MapGet("/characters/{id:guid}", (HttpContext c, Guid id) => w.Authed(c, _ =>
        {
            if (w.Chars.FirstOrDefault(x => x.Id == id && World.Public(x)) is not { } x) return Portal.Msg(404, "No such character.");
            var (bg, pers, look) = World.Bio(x);
            return Results.Json(new
            {
                x.Id, x.Name, playstyle = x.PlayStyle, pictureUrl = Portal.Img(c, x), graveyardedAt = World.Graveyarded(x), x.Birthday,
                background = bg, personality = pers, appearance = look, x.Pronouns, x.Age, x.HeightCm,
            });
        }));
    }
}
