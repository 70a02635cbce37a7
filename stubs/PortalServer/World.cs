// Stand-in for the game portal's HTTP API (a plain stand-in for the game's server, not a rebuild
// of it), used for tests and tries. This file: the in-memory state, its seed and the queue rules.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaRia.Stubs.PortalServer;

public sealed record Member(string DiscordId, string Name, bool Staff);
public sealed record Season(Guid Id, string Name);

// A server and its live status; names follow the WLP status wire shape so a patch merges in.
public sealed record Server(Guid ServerId, string Name, Guid SeasonId, bool Enabled, string State,
    bool WorldReady, int Capacity, int? QueueCapacity);

// A character; Status is the legacy camelCase status (alive, graveyard, pendingReview, ...).
public sealed record Chr(Guid Id, string Name, string Status, Guid SeasonId, string PlayStyle, string Pronouns,
    int Age, DateOnly Birthday, int HeightCm, bool Online, Guid? PictureId, string? Story = null);

// One login of a member: a staff login (no character) or a character's login.
public sealed record Account(Guid Id, string Member, string Label, string? Login, string Password, Chr? C)
{
    public bool Usable => C is null || C.Status == "alive";
    public string UserName => Login ?? Label;
}

// A member's queue entry (one per member), shared by both contracts.
public sealed record Entry(Guid Id, Guid AccountId, Guid ServerId, string Status, int? Position,
    DateTimeOffset JoinedAt, DateTimeOffset? ExpiresAt = null, bool Paused = false, bool CanLeave = true,
    string? Message = null, Guid? LinkedTravelId = null, bool CanDropBack = false, bool CanExtendLogin = false,
    int MaxDropBackPositions = 0, bool DidSwap = false, bool DidExtend = false, int DropBacks = 0);

public sealed class Device(string code, string user, DateTimeOffset expires)
{
    public string Code = code, User = user, State = "pending", Member = World.Ann;
    public DateTimeOffset Expires = expires;
}

public sealed record Req(string Method, string Path, string UserAgent, bool Auth)
{
    public int Status { get; set; }
}

public sealed class World
{
    public const string Ann = "100000000000000001", Bob = "100000000000000002";
    public static readonly string[] States = ["Running", "Starting", "Updating", "Stopping", "Restarting",
        "Installing", "Stopped", "Uninstalled", "Faulted", "HostOffline", "Unconfigured", "AwaitingReport"];
    public static readonly DateTime Played = new(2025, 6, 1, 18, 0, 0, DateTimeKind.Utc);
    public static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

    public List<Member> Members = [];
    public List<Season> Seasons = [];
    public List<Server> Servers = [];
    public List<Account> Accounts = [];
    public Dictionary<string, Entry> Queue = [];
    public Dictionary<string, Device> Devices = [];
    public Dictionary<string, (string Member, DateTimeOffset Expires)> Access = [];
    public Dictionary<string, string> Refresh = [];
    public List<Req> Log = [];
    public int Lifetime = 3600;
    public bool SlowDown;
    // Published launcher releases: (version, notes), as the update feed lists them.
    public List<(string Version, string Notes)> Releases = [];

    public World() => Reset();

    // Fixed ids, so tests and tries can name seeds: G(101) etc.
    public static Guid G(int n) => Guid.Parse($"00000000-0000-4000-8000-{n:D12}");

    // Back to the seed: two members, two seasons, two servers, five logins, no queue, no release.
    public void Reset()
    {
        Guid s1 = G(501), s2 = G(502);
        Members = [new(Ann, "Ann", true), new(Bob, "Bob", false)];
        // The current season first, as the portal lists it.
        Seasons = [new(s2, "Season 2"), new(s1, "Season 1")];
        Servers = [new(G(601), "Muldraugh", s2, true, "Running", true, 100, 200),
                   new(G(602), "Knox Archive", s1, false, "Running", true, 32, null)];
        Accounts = [
            new(G(101), Ann, "Ann (staff)", null, "staff-pass", null),
            new(G(102), Ann, "Alice Marsh", "ann_alice", "alice-pass",
                new(G(201), "Alice Marsh", "alive", s2, "Peaceful", "she/her", 29, new(1964, 3, 2), 168, true, G(301))),
            new(G(103), Ann, "Arthur Vale", "ann_arthur", "arthur-pass",
                new(G(202), "Arthur Vale", "graveyard", s1, "Violent", "he/him", 41, new(1952, 7, 19), 182, false, G(302),
                    "Bitten in the Knox prison yard, he held the gate until the others got out.")),
            new(G(104), Bob, "Bella Stone", "bob_bella", "bella-pass",
                new(G(203), "Bella Stone", "alive", s1, "Typical", "they/them", 35, new(1958, 11, 5), 175, true, G(303))),
            new(G(105), Bob, "Bruno Hale", "bob_bruno", "bruno-pass",
                new(G(204), "Bruno Hale", "pendingReview", s2, "Typical", "he/him", 0, new(1990, 1, 1), 190, false, null)),
        ];
        Queue = []; Devices = []; Access = []; Refresh = []; Log = []; Releases = [];
        Lifetime = 3600; SlowDown = false;
    }

    public Member? Mem(string id) => Members.Find(m => m.DiscordId == id);
    public Account? Acct(Guid id) => Accounts.Find(a => a.Id == id);
    public Server? Srv(Guid id) => Servers.Find(s => s.ServerId == id);
    public Account? OwnerOf(Chr c) => Accounts.Find(a => a.C?.Id == c.Id);
    public IEnumerable<Chr> Chars => Accounts.Where(a => a.C is not null).Select(a => a.C!);

    // Seeded online flag, or the character's login holds a Connected entry.
    public bool IsOnline(Chr c) => c.Online || Queue.Values.Any(e => e.Status == "Connected" && Acct(e.AccountId)?.C?.Id == c.Id);
    public static bool Public(Chr c) => c.Status is "alive" or "graveyard";
    public static bool Waiting(Entry e) => e.Status is "Waiting" or "Provisioning";
    public int OnlineOn(Server s) => Chars.Count(c => c.SeasonId == s.SeasonId && IsOnline(c));
    public int QueueLength(Server s) => Queue.Values.Count(e => e.ServerId == s.ServerId && Waiting(e));

    // Why a login cannot be used, or null.
    public static string[]? Reasons(Account a) => a.Usable ? null : [a.C!.Status == "graveyard" ? "This character is in the graveyard." : "This character is waiting for review."];
    public static DateTimeOffset? Graveyarded(Chr x) => x.Status == "graveyard" ? new DateTimeOffset(2025, 2, 14, 20, 0, 0, TimeSpan.Zero) : null;
    public static DateTime Created(Chr x) => new DateTime(2025, 1, 10, 12, 0, 0, DateTimeKind.Utc).AddDays(x.Age);
    public static DateTime? Approved(Chr x) => x.Status == "pendingReview" ? null : Created(x).AddHours(6);
    public static (string Background, string Personality, string Appearance) Bio(Chr x) =>
        ($"{x.Name} grew up near Louisville and stayed when the roads closed.", x.PlayStyle == "Violent" ? "Short-fused, loyal." : "Patient, careful.",
         $"{x.HeightCm} cm, a patched jacket and a steady look.");
    public static Dictionary<string, int> Skills(Chr x) => new() { ["Aiming"] = x.PlayStyle == "Violent" ? 6 : 2, ["Carpentry"] = 3, ["Cooking"] = x.Age % 5 };
    public static object Stats(Chr x) => new { hoursSurvived = x.Age * 2.5, zombieKills = x.Age * 7, weight = 55 + x.HeightCm / 10.0, asOf = Played };

    // Public characters by name substring, graveyard or living, play style and season.
    public IEnumerable<Chr> Find(string? search, bool graveyard, string? style, Guid? season) => Chars.Where(c =>
        Public(c) && (c.Status == "graveyard") == graveyard
        && (string.IsNullOrWhiteSpace(search) || c.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
        && (style is null || string.Equals(c.PlayStyle, style, StringComparison.OrdinalIgnoreCase))
        && (season is null || c.SeasonId == season));

    // Why this member may not queue this login on this server, or null when it may.
    public (int Code, string Message)? CannotJoin(string m, Account? a, Server? s) =>
        Queue.ContainsKey(m) ? (409, "You already have a queue entry.")
        : a is null || a.Member != m ? (403, "That account is not yours.")
        : !a.Usable ? (403, "This account cannot be used right now.")
        : s is null || !s.Enabled ? (403, "This server is closed.")
        : null;

    public Entry Join(string m, Account a, Server s) =>
        Queue[m] = new(Guid.NewGuid(), a.Id, s.ServerId, "Waiting", 1 + QueueLength(s), DateTimeOffset.UtcNow);

    // Removes the entry; those behind it on the same server move up one place.
    public void Leave(string m)
    {
        if (!Queue.Remove(m, out var gone) || gone.Position is not int p) return;
        foreach (var (k, e) in Queue.ToList())
            if (e.ServerId == gone.ServerId && Waiting(e) && e.Position > p) Queue[k] = e with { Position = e.Position - 1 };
    }

    // One step on: Waiting → Provisioning → Ready → Connected (legacy: queued → joining → online).
    public Entry? Advance(string m) => !Queue.TryGetValue(m, out var e) ? null : Queue[m] = e.Status switch
    {
        "Waiting" => e with { Status = "Provisioning" },
        "Provisioning" or "Reconnecting" => Ready(e),
        "Ready" => Connected(e),
        _ => e,
    };

    // Ready opens a five-minute login window.
    public static Entry Ready(Entry e) => e with
    {
        Status = "Ready", Position = null, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
        CanExtendLogin = !e.DidExtend, CanDropBack = true, MaxDropBackPositions = 5,
    };

    public static Entry Connected(Entry e) => e with
    { Status = "Connected", Position = null, ExpiresAt = null, CanExtendLogin = false, CanDropBack = false };

    // Lets n waiting entries go ahead (a Ready entry stands in front of them) and turns back to Waiting.
    public Entry DropBack(string m, int n)
    {
        var e = Queue[m];
        var others = Queue.Where(kv => kv.Key != m && kv.Value.ServerId == e.ServerId && Waiting(kv.Value)).ToList();
        var from = Waiting(e) ? e.Position ?? 1 : 0;
        var to = Math.Min(Math.Max(from, 1) + n, others.Count + 1);
        foreach (var (k, o) in others)
        {
            var p = (o.Position ?? 0) - (from > 0 && o.Position > from ? 1 : 0);
            Queue[k] = o with { Position = p >= to ? p + 1 : p };
        }
        return Queue[m] = e with
        {
            Status = "Waiting", Position = to, ExpiresAt = null, CanDropBack = false, CanExtendLogin = false,
            MaxDropBackPositions = 0, DropBacks = e.DropBacks + 1,
        };
    }

    // Five more minutes, once per entry.
    public Entry Extend(string m) => Queue[m] = Queue[m] with
    { ExpiresAt = (Queue[m].ExpiresAt ?? DateTimeOffset.UtcNow).AddMinutes(5), CanExtendLogin = false, DidExtend = true };

    // Merges camelCase JSON fields into a record (the control surface's "set").
    public static T Merge<T>(T value, JsonObject patch)
    {
        var node = JsonSerializer.SerializeToNode(value, J)!.AsObject();
        foreach (var (k, v) in patch) node[JsonNamingPolicy.CamelCase.ConvertName(k)] = v?.DeepClone();
        return node.Deserialize<T>(J)!;
    }
}
