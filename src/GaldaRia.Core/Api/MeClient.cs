/*
 * Reads the signed-in member's profile, account roster and character details over a supplied
 * HttpClient, picking one of two route families by a flag fixed at construction. With the flag
 * set, responses arrive as private records and are mapped onto the shared Me, Player and
 * CharacterDetail models, with defaults or nulls for fields those routes do not send.
 * GetPlayersAsync is a thin wrapper over GetRosterAsync that drops the seasons.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using GaldaRia.Core.Models;

namespace GaldaRia.Core.Api;

/// <summary>Read-only members-self queries; routes toward /api/launcher/v1 when Wasteland Link Package is enabled.</summary>
public sealed class MeClient
{
	public const string HttpClientName = "Authed";

	private readonly HttpClient _http;
	/// <summary>
	/// Fixed for the client's lifetime; every method checks it to choose both the route and the
	/// JSON shape it deserializes.
	/// </summary>
	private readonly bool _wlp;

	public MeClient(HttpClient http, bool wlp = false)
	{
		_http = http;
		_wlp = wlp;
	}

	private sealed record WlpMember(string DiscordUserId, string DisplayName, string? AvatarUrl, bool IsStaff);

	public async Task<Me?> GetMeAsync(CancellationToken ct = default)
	{
		if (!_wlp)
			return await _http.GetFromJsonAsync<Me>("/api/v1/me", JsonDefaults.Options, ct).ConfigureAwait(false);

		var m = await _http.GetFromJsonAsync<WlpMember>("/api/launcher/v1/me", JsonDefaults.Options, ct).ConfigureAwait(false);
		return m is null
			? null
			: new Me(m.DiscordUserId, m.DisplayName, null, m.IsStaff, StaffAccessLevel.None, false, false, m.AvatarUrl);
	}

	public async Task<Player[]> GetPlayersAsync(CancellationToken ct = default)
	{
		var (players, _) = await GetRosterAsync(ct).ConfigureAwait(false);
		return players;
	}

	private sealed record WlpAccountList(WlpAccount[] Accounts, QueueSeason[]? Seasons);

	private sealed record WlpAccount(
		Guid Id,
		string Type,
		string Label,
		string? LoginName,
		Guid? CharacterId,
		bool CanUseCredentials,
		QueueServer[]? Servers,
		Guid? SeasonId,
		string? SeasonName,
		Guid? PictureId,
		string[]? UnavailableReasons);

	/// <summary>
	/// Returns a relative path, which resolves against the HttpClient's base address; no picture id
	/// gives no URL.
	/// </summary>
	private static string? OwnedPictureUrl(Guid? pictureId)
		=> pictureId.HasValue ? $"/api/launcher/v1/my-character-pictures/{pictureId:D}" : null;

	public async Task<(Player[] players, QueueSeason[]? seasons)> GetRosterAsync(CancellationToken ct = default)
	{
		if (!_wlp)
		{
			var players = await _http.GetFromJsonAsync<Player[]>("/api/v1/me/players", JsonDefaults.Options, ct).ConfigureAwait(false);
			// Only this branch returns no seasons; callers must treat seasons as optional.
			return (players!, null);
		}

		var resp = await _http.GetFromJsonAsync<WlpAccountList>("/api/launcher/v1/accounts", JsonDefaults.Options, ct).ConfigureAwait(false);
		// A JSON null body yields a null players array rather than an empty one.
		if (resp is null) return (null!, null);
		// Username uses LoginName, else Label. The Type test is exact and case-sensitive: Type
		// "staff" maps to Character. Status is Alive only when credentials are usable, otherwise
		// null. Password is always empty.
		var mapped = resp.Accounts.Select(account => new Player(
			PlayerId: account.Id,
			Username: account.LoginName ?? account.Label,
			Password: string.Empty,
			Type: account.Type == "Staff" ? PlayerType.Staff : PlayerType.Character,
			CharacterId: account.CharacterId,
			CharacterName: account.Label,
			CharacterStatus: account.CanUseCredentials ? CharacterStatus.Alive : null,
			CharacterImageUrl: OwnedPictureUrl(account.PictureId),
			IsOnlineNow: false, LastPlayedAt: null,
			QueueServers: account.Servers,
			SeasonId: account.SeasonId,
			SeasonName: account.SeasonName,
			UnavailableReasons: account.UnavailableReasons,
			CanUseCredentials: account.CanUseCredentials)).ToArray();
		return (mapped, resp.Seasons);
	}

	private sealed record WlpCharacter(
		Guid Id,
		string Name,
		DateOnly? Birthday,
		string? Playstyle,
		string? Background,
		string? Personality,
		string? Appearance,
		Guid? PictureId,
		string? Status,
		string? Pronouns,
		int? Age,
		int? HeightCm);

	public async Task<CharacterDetail?> GetCharacterAsync(Guid id, CancellationToken ct = default)
	{
		// An age of zero or below is never someone's real age, so treat it as "not set".
		static CharacterDetail? WithoutGarbageAge(CharacterDetail? detail) =>
			detail is { Age: <= 0 } ? detail with { Age = null } : detail;

		// A 404 becomes null before EnsureSuccessStatusCode runs, so a missing character is not an
		// error, while any other non-success status throws HttpRequestException.
		using var resp = await _http.GetAsync(_wlp
			? $"/api/launcher/v1/my-characters/{id:D}"
			: $"/api/v1/me/characters/{id}", ct).ConfigureAwait(false);
		if (resp.StatusCode == HttpStatusCode.NotFound) return null;
		resp.EnsureSuccessStatusCode();
		if (_wlp)
		{
			var c = await resp.Content.ReadFromJsonAsync<WlpCharacter>(JsonDefaults.Options, ct).ConfigureAwait(false);
			// Playstyle falls back to a dash when missing; created and approved times, player,
			// skills and stats are not sent on this route.
			return c is null ? null : new CharacterDetail(CharacterId: c.Id, Name: c.Name, Pronouns: c.Pronouns, Birthday: c.Birthday, Age: c.Age,
				PlayStyle: c.Playstyle ?? "—", Status: c.Status, Background: c.Background, Personality: c.Personality, Appearance: c.Appearance,
				ImageUrl: OwnedPictureUrl(c.PictureId), CreatedAt: null, ApprovedAt: null, Player: null!, Skills: null!, Stats: null!, HeightCm: c.HeightCm);
		}

		var detail = await resp.Content.ReadFromJsonAsync<CharacterDetail>(JsonDefaults.Options, ct).ConfigureAwait(false);
		// The age cleanup runs only on this branch; on the other branch an Age of 0 is returned
		// unchanged.
		return WithoutGarbageAge(detail);
	}
}
