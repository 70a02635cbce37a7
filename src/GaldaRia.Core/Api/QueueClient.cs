/*
 * Wraps an authenticated HttpClient to talk to one of two queue backends, chosen once by the wlp
 * constructor flag. The older endpoints under /api/v1/queue return QueueMe directly, while the WLP
 * endpoints under /api/launcher/v1/queue return a private entry shape that Map turns into a
 * QueueMe. WLP responses pass through EnsureWlpSuccessAsync, which raises HttpRequestException
 * with the server's message or a fallback text; older calls use EnsureSuccessStatusCode. Only
 * GetOverviewAsync, GetMeAsync and LeaveAsync branch on UsesWlp, so callers must pick the
 * WLP-specific methods and overloads themselves. GetLaunchDetailsAsync needs the EntryId of a
 * mapped entry.
 */
using System.Net.Http.Json;
using GaldaRia.Core.Models;

namespace GaldaRia.Core.Api;

/// <summary>
/// Client for the queue API: join, leave, and read the player's own queue entry.
/// </summary>
public sealed class QueueClient
{
    /// <summary>Named slot used by the app for the authenticated client.</summary>
    public const string HttpClientName = "Authed";

    /// <summary>
    /// Fixed at construction; only GetOverviewAsync, GetMeAsync and LeaveAsync read it to choose
    /// their backend.
    /// </summary>
    public bool UsesWlp { get; }

    private readonly HttpClient _http;
    /// <summary>
    /// Base path for every WLP call; per-entry actions append the entry id in "D" format
    /// (hyphenated, no braces) and an action name.
    /// </summary>
    private const string WlpQueue = "/api/launcher/v1/queue";

    /// <summary>
    /// Every request path is relative, so the given client needs a BaseAddress.
    /// </summary>
    public QueueClient(HttpClient http, bool wlp = false)
    {
        _http = http;
        UsesWlp = wlp;
    }

    public Task<QueueOverview?> GetOverviewAsync(CancellationToken ct = default)
    {
        // The WLP backend has no overview call here, so callers get a completed null result
        // instead of a request and must handle null.
        return UsesWlp
            ? Task.FromResult<QueueOverview?>(null)
            : _http.GetFromJsonAsync<QueueOverview>("/api/v1/queue", JsonDefaults.Options, ct);
    }

    public async Task<QueueMe?> GetMeAsync(CancellationToken ct = default)
    {
        if (UsesWlp)
        {
            // GetFromJsonAsync throws its own HttpRequestException on a failed status, so this
            // read never goes through EnsureWlpSuccessAsync or shows a WLP error message.
            var entry = await _http.GetFromJsonAsync<WlpQueueEntry>(WlpQueue, JsonDefaults.Options, ct)
                .ConfigureAwait(false);
            // A JSON null body deserializes to null, and Map passes that through as a null
            // QueueMe.
            return Map(entry);
        }

        return await _http.GetFromJsonAsync<QueueMe>("/api/v1/queue/me", JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    public async Task<QueueMe?> JoinAsync(Guid playerId, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync(
            "/api/v1/queue/join", new { playerId }, JsonDefaults.Options, ct).ConfigureAwait(false);
        // Throws before the body is read, so a failed join never returns a partial QueueMe.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<QueueMe>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    public async Task<QueueMe?> LeaveAsync(CancellationToken ct = default)
    {
        if (UsesWlp)
        {
            using var response = await _http.DeleteAsync(WlpQueue, ct).ConfigureAwait(false);
            await EnsureWlpSuccessAsync(response, ct).ConfigureAwait(false);
            // The WLP delete yields no entry, so a successful WLP leave always returns null rather
            // than an updated state.
            return null;
        }

        using var resp = await _http.PostAsync("/api/v1/queue/leave", null, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<QueueMe>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    /// <summary>WLP join for the given account and server.</summary>
    public async Task<QueueMe?> JoinWlpAsync(Guid accountId, Guid serverId, CancellationToken ct = default)
    {
        // Sends the account and server ids as the body; the reply is a WLP entry, mapped just like
        // GetMeAsync's.
        using var response = await _http.PostAsJsonAsync(
            WlpQueue,
            new { accountId, serverId },
            ct).ConfigureAwait(false);
        await EnsureWlpSuccessAsync(response, ct).ConfigureAwait(false);
        var entry = await response.Content.ReadFromJsonAsync<WlpQueueEntry>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
        return Map(entry);
    }

    /// <summary>
    /// Asks WLP to prepare this reservation and returns the connection details.
    /// </summary>
    public async Task<WlpLaunchDetails> GetLaunchDetailsAsync(Guid entryId, CancellationToken ct)
    {
        using var response = await _http.PostAsync($"{WlpQueue}/{entryId:D}/launch", null, ct)
            .ConfigureAwait(false);
        await EnsureWlpSuccessAsync(response, ct).ConfigureAwait(false);
        // A JSON null body becomes an IOException so callers always receive details or an
        // exception.
        return await response.Content.ReadFromJsonAsync<WlpLaunchDetails>(JsonDefaults.Options, ct)
            .ConfigureAwait(false)
            ?? throw new IOException("WLP returned no connection details.");
    }

    private static async Task EnsureWlpSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Success returns at once and leaves the body unread for the caller.
        if (response.IsSuccessStatusCode)
            return;

        WlpError? error = null;
        // MediaType excludes parameters, so "application/json; charset=utf-8" still matches; any
        // other content type skips parsing.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            error = await response.Content.ReadFromJsonAsync<WlpError>(JsonDefaults.Options, ct)
                .ConfigureAwait(false);
        }

        // For example, a 403 without a JSON message gives the access text, while a 502 gives "WLP
        // request failed (HTTP 502)."; the status code also travels on the exception for callers
        // to inspect.
        var fallback = response.StatusCode == System.Net.HttpStatusCode.Forbidden
            ? "WLP blocked this action. Check your account and server access."
            : $"WLP request failed (HTTP {(int)response.StatusCode}).";
        throw new HttpRequestException(
            error?.Message ?? fallback, null, response.StatusCode);
    }

    private static QueueMe? Map(WlpQueueEntry? entry)
    {
        if (entry is null)
            return null;

        // Any status string outside the four listed ones, including an unrecognised one, maps to
        // Leaving.
        var state = entry.Status switch
        {
            "Waiting" or "Provisioning" => SessionState.Queued,
            "Ready" or "Reconnecting" => SessionState.Joining,
            "Connected" => SessionState.Online,
            _ => SessionState.Leaving
        };
        // A countdown is exposed as JoinGameTime only while a Joining entry is not paused; Queued,
        // Online and Leaving entries, and paused ones, get none, though the raw value still goes
        // out as ExpiresAt.
        var expires = state == SessionState.Joining && !entry.Paused ? entry.ExpiresAt : null;
        // InQueue and HasActiveSession are always opposites, a null Position becomes 0, and fields
        // WLP lacks get fixed values. For example, "Ready", not paused, ExpiresAt 12:00 at +02:00
        // gives Joining, InQueue false, HasActiveSession true and JoinGameTime 10:00 UTC.
        return new QueueMe(
            InQueue: state == SessionState.Queued,
            HasActiveSession: state != SessionState.Queued,
            SessionState: state,
            Position: entry.Position ?? 0,
            JoinAt: entry.JoinedAt.UtcDateTime,
            JoinGameTime: expires?.UtcDateTime,
            LeaveGameTime: null,
            DidSwapFromPlayer: false,
            DidExtendLoginChance: false,
            DropBacksUsedThisSession: 0,
            SelectedPlayer: new QueueSelectedPlayer(
                entry.AccountId,
                entry.LoginName,
                string.Empty,
                entry.AccountType == "Staff" ? PlayerType.Staff : PlayerType.Character,
                state == SessionState.Online,
                true,
                null,
                entry.AccountName,
                null),
            ServerInfo: null!,
            EntryId: entry.Id,
            ExpiresAt: entry.ExpiresAt,
            MemberCanLeave: entry.CanLeave,
            Paused: entry.Paused,
            ServerName: entry.ServerName,
            ServerId: entry.ServerId,
            WlpStatus: entry.Status,
            Message: entry.Message,
            LinkedTravelId: entry.LinkedTravelId,
            MemberCanDropBack: entry.CanDropBack,
            MemberCanExtendLogin: entry.CanExtendLogin,
            MaxDropBackPositions: entry.MaxDropBackPositions);
    }

    /// <summary>
    /// Older backend only; like JoinAsync it sends just the player id and reads the updated
    /// QueueMe.
    /// </summary>
    public async Task<QueueMe?> SwapAsync(Guid playerId, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync(
            "/api/v1/queue/swap", new { playerId }, JsonDefaults.Options, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<QueueMe>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Older backend; the WLP variant is the overload that takes an entry id.
    /// </summary>
    public async Task<QueueMe?> ExtendLoginAsync(CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync("/api/v1/queue/extend-login", null, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<QueueMe>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Older backend; the WLP variant is the overload that takes an entry id and a position count.
    /// </summary>
    public async Task<QueueMe?> DropBackAsync(CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync("/api/v1/queue/drop-back", null, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<QueueMe>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
    }

    /// <summary>WLP drop-back for the given queue entry.</summary>
    public Task<QueueMe?> DropBackAsync(Guid entryId, int positions, CancellationToken ct)
    {
        // The count goes out as a JSON body with a single positions field, as given, with no local
        // check.
        return ChangeWlpQueueEntryAsync(
            entryId,
            "drop-back",
            ct,
            JsonContent.Create(new { positions }));
    }

    public Task<QueueMe?> ExtendLoginAsync(Guid entryId, CancellationToken ct)
    {
        // Sends no body; the WLP response is the updated entry, mapped through Map.
        return ChangeWlpQueueEntryAsync(entryId, "extend-login", ct);
    }

    private async Task<QueueMe?> ChangeWlpQueueEntryAsync(
        Guid entryId,
        string action,
        CancellationToken ct,
        HttpContent? content = null)
    {
        // The method takes ownership of the content and disposes it after the request; a null
        // content is allowed and sends an empty POST.
        using var body = content;
        using var response = await _http.PostAsync($"{WlpQueue}/{entryId:D}/{action}", body, ct)
            .ConfigureAwait(false);
        await EnsureWlpSuccessAsync(response, ct).ConfigureAwait(false);
        var entry = await response.Content.ReadFromJsonAsync<WlpQueueEntry>(JsonDefaults.Options, ct)
            .ConfigureAwait(false);
        return Map(entry);
    }

    /// <summary>
    /// Shape of a WLP queue entry as read from JSON; Map interprets Status, Paused and ExpiresAt to
    /// build the QueueMe state.
    /// </summary>
    private sealed record WlpQueueEntry(
        Guid Id,
        Guid AccountId,
        string AccountType,
        string AccountName,
        string LoginName,
        string ServerName,
        string Status,
        int? Position,
        DateTimeOffset JoinedAt,
        DateTimeOffset? ExpiresAt,
        bool Paused,
        bool CanLeave,
        Guid ServerId,
        string? Message,
        Guid? LinkedTravelId,
        bool CanDropBack,
        bool CanExtendLogin,
        int MaxDropBackPositions);

    /// <summary>
    /// Only the message is read from a WLP error body; it replaces the fallback text in
    /// EnsureWlpSuccessAsync.
    /// </summary>
    private sealed record WlpError(string Message);
}

/// <summary>Short-lived WLP connection details.</summary>
public sealed class WlpLaunchDetails
{
    /// <summary>
    /// Every member is required, so code creating these details must set each one through an object
    /// initializer.
    /// </summary>
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
