using System.Net;
using System.Net.Http.Json;
using System.Text;
using GaldaRia.Core.Models;

namespace GaldaRia.Core.Api;

/// <summary>
/// Read-only client for the public online roster, character search and profiles. Routes
/// against WLP's <c>/api/launcher/v1/characters</c> when <paramref name="wlp"/> is set; the
/// TWD <c>/api/v1/characters</c> shape otherwise — WLP's mapping is done here so the view
/// models see the TWD contracts regardless of backend.
/// Invariant: stateless beyond the injected client and the <c>wlp</c> mode flag.
/// </summary>
public sealed class PlayersClient
{
    private readonly HttpClient _http;
    private readonly bool _wlp;
    private const string WlpCharacters = "/api/launcher/v1/characters";

    /// <param name="http">Configured client pointing at the active server's base URL.</param>
    /// <param name="wlp">True when the active server is Wasteland+ — routes to its launcher API.</param>
    public PlayersClient(HttpClient http, bool wlp = false)
    {
        _http = http;
        _wlp = wlp;
    }

    /// <summary>True when routing to Wasteland+'s launcher API rather than TWD's.</summary>
    public bool UsesWlp => _wlp;

    /// <summary>WLP <c>CharacterSummaryDto</c>.</summary>
    private sealed record WlpSummary(
        Guid Id,
        string Name,
        Guid SeasonId,
        string? Playstyle,
        string? PictureUrl,
        DateTimeOffset? GraveyardedAt);

    /// <summary>WLP paged character list.</summary>
    private sealed record WlpList(WlpSummary[] Items, int Total, int Page, int PageSize);

    /// <summary>Characters currently in-game, as an unranked list.</summary>
    public async Task<IReadOnlyList<CharacterSummary>> GetOnlineAsync(
        CancellationToken ct = default, Guid? serverId = null, Guid? seasonId = null)
    {
        if (_wlp)
        {
            var query = new List<string>();
            // The D format gives the hyphenated 36-character GUID form, for example
            // 00000000-0000-0000-0000-000000000000.
            if (seasonId is { } seasonFilter)
            {
                query.Add($"seasonId={seasonFilter:D}");
            }
            if (serverId is { } sid)
            {
                query.Add($"serverId={sid:D}");
            }
            var path = $"{WlpCharacters}/online";
            // Without filters the request has no "?" at all.
            if (query.Count > 0)
            {
                path += "?" + string.Join("&", query);
            }
            var wlpOnline = await _http
                .GetFromJsonAsync<WlpSummary[]>(path, JsonDefaults.Options, ct)
                .ConfigureAwait(false);
            // /characters/online carries no isOnline flag (everything in it is online by
            // definition) — it's asserted here rather than derived from the DTO. The season
            // is also checked client-side, in case a WLP backend ignores the seasonId query param.
            IEnumerable<WlpSummary> scoped = wlpOnline ?? [];
            if (seasonId is { } season)
            {
                scoped = scoped.Where(c => c.SeasonId == season);
            }
            return scoped.Select(character => Map(character, online: true)).ToArray();
        }

        // A null JSON body becomes an empty list, so callers never receive null.
        return await _http
            .GetFromJsonAsync<CharacterSummary[]>(
                "/api/v1/characters/online", JsonDefaults.Options, ct)
            .ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Paged character search. <paramref name="seasonId"/> (WLP only) scopes it to one
    /// season; TWD has no seasons, so it's ignored there.
    /// </summary>
    public async Task<CharacterSearchResult> SearchAsync(
        string? search,
        int page = 1,
        bool onlyOnline = false,
        bool graveyard = false,
        int? minAge = null,
        int? maxAge = null,
        PlayStyle? playStyle = null,
        CancellationToken ct = default,
        Guid? seasonId = null)
    {
        // The trailing '?' is always followed by at least "page=", so the query is never left
        // dangling.
        var query = new StringBuilder(_wlp ? $"{WlpCharacters}?" : "/api/v1/characters?");
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Escaping keeps characters such as '&', '=' or spaces in the search text from
            // splitting or corrupting the query string; a null, empty or whitespace search adds no
            // parameter at all.
            query.Append("search=").Append(Uri.EscapeDataString(search)).Append('&');
        }
        // Page is appended unchecked, so zero or negative values reach the server as given.
        query.Append("page=").Append(page);

        // From here on only WLP's own parameters are added; onlyOnline, minAge and maxAge are
        // dropped for WLP, and seasonId is dropped for TWD.
        if (_wlp)
        {
            if (seasonId is { } season)
            {
                query.Append("&seasonId=").Append(season.ToString("D"));
            }
            // WLP only filters on the graveyard state; online and age filters don't apply.
            if (graveyard)
            {
                query.Append("&state=graveyard");
            }
            if (playStyle is { } picked)
            {
                // WLP spells the key "playstyle" while TWD below uses "playStyle".
                query.Append("&playstyle=").Append(picked); // enum .ToString() is the wire value
            }

            var wlpPage = await _http
                .GetFromJsonAsync<WlpList>(query.ToString(), JsonDefaults.Options, ct)
                .ConfigureAwait(false);
            // A null WLP body yields an empty first-requested page with a page size of 24, while
            // the TWD fallback below uses 12; the page number echoes the request, not the server.
            return wlpPage is null
                ? new CharacterSearchResult(page, 24, 0, [])
                : new CharacterSearchResult(
                    wlpPage.Page,
                    wlpPage.PageSize,
                    wlpPage.Total,
                    wlpPage.Items.Select(character => Map(character)).ToArray());
        }

        if (onlyOnline)
        {
            query.Append("&onlyOnline=true");
        }
        if (graveyard)
        {
            query.Append("&graveyard=true");
        }
        if (minAge is not null)
        {
            query.Append("&minAge=").Append(minAge);
        }
        if (maxAge is not null)
        {
            query.Append("&maxAge=").Append(maxAge);
        }
        if (playStyle is { } style)
        {
            query.Append("&playStyle=").Append(style);
        }

        return await _http
            .GetFromJsonAsync<CharacterSearchResult>(query.ToString(), JsonDefaults.Options, ct)
            .ConfigureAwait(false)
            ?? new CharacterSearchResult(page, 12, 0, []);
    }

    /// <summary>Full profile of one character by id, or null when it doesn't exist.</summary>
    public async Task<PublicCharacterDetail?> GetCharacterByIdAsync(Guid id, CancellationToken ct = default)
    {
        // WLP ids are formatted with "D" (hyphenated, no braces), which matches Guid's default
        // ToString used on the TWD path.
        var path = _wlp ? $"{WlpCharacters}/{id:D}" : $"/api/v1/characters/{id}";
        using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
        // A 404 means the character doesn't exist and maps to null; every other non-success status
        // throws from EnsureSuccessStatusCode instead.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        if (_wlp)
        {
            var detail = await response.Content
                .ReadFromJsonAsync<WlpDetail>(JsonDefaults.Options, ct)
                .ConfigureAwait(false);
            // WLP's detail carries no review times, story, play time, skills, stats or online flag,
            // so those fields are left null or zero; a character without a playstyle shows "—".
            return detail is null ? null : new PublicCharacterDetail(
                detail.Id, detail.Name, detail.Pronouns, detail.Birthday, detail.Age,
                detail.Playstyle ?? "—", Status(detail.GraveyardedAt),
                detail.Background, detail.Personality, detail.Appearance,
                Picture(detail.Id, detail.PictureUrl),
                CreatedAt: null, ApprovedAt: null,
                GraveyardedAt: detail.GraveyardedAt?.UtcDateTime,
                GraveyardStory: null, IsOnlineNow: false, HoursPlayed: 0, LastPlayedAt: null,
                InGameName: null, Skills: null!, Stats: null!, DiscordUsername: null,
                HeightCm: detail.HeightCm);
        }

        var profile = await response.Content
            .ReadFromJsonAsync<PublicCharacterDetail>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
        // A non-positive age from the TWD backend is treated as unset, so the profile shows no age
        // rather than 0 or a negative value; positive ages and nulls pass through unchanged.
        return profile?.Age is { } age and <= 0 ? profile with { Age = null } : profile;
    }

    /// <summary>Map a WLP summary onto TWD's contract.</summary>
    private static CharacterSummary Map(WlpSummary character, bool online = false) => new(
        character.Id,
        character.Name,
        Pronouns: null!,
        Age: 0,
        PlayStyle: character.Playstyle ?? "—",
        Status: Status(character.GraveyardedAt),
        ImageUrl: Picture(character.Id, character.PictureUrl)!,
        IsOnlineNow: online,
        LastPlayedAt: null);
    /// <summary>
    /// Only the presence of a graveyard timestamp decides the status; its value is ignored here.
    /// </summary>
    private static string Status(DateTimeOffset? graveyardedAt) =>
        graveyardedAt is null ? "Alive" : "Graveyard";
    /// <summary>
    /// The picture is served through the launcher route keyed by character id, not the raw URL from
    /// the DTO; a blank or whitespace URL means no picture, so null is returned instead of a link
    /// that would fail.
    /// </summary>
    private static string? Picture(Guid id, string? pictureUrl) =>
        string.IsNullOrWhiteSpace(pictureUrl) ? null : $"{WlpCharacters}/{id:D}/picture";

    /// <summary>WLP <c>CharacterDetailDto</c>.</summary>
    private sealed record WlpDetail(
        Guid Id,
        string Name,
        string? Playstyle,
        string? PictureUrl,
        DateTimeOffset? GraveyardedAt,
        DateOnly? Birthday,
        string? Background,
        string? Personality,
        string? Appearance,
        string? Pronouns,
        int? Age,
        int? HeightCm);
}
