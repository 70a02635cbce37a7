using System.Net;
using System.Net.Http.Json;
using GaldaRia.Core.Auth;

namespace GaldaRia.Core.Api;

/// <summary>
/// Typed client for <c>/api/v1/auth/*</c>.
/// Named HttpClient name: "Auth".
/// </summary>
public sealed class AuthClient
{
    public const string HttpClientName = "Auth";
    private readonly HttpClient _http;
    private readonly string _prefix;

    public AuthClient(HttpClient http, string prefix = "/api/v1")
    {
        _http = http;
        _prefix = prefix;
    }

    /// <summary>
    /// Swap a refresh token for a new access token. Throws
    /// <see cref="RefreshChainRevokedException"/> on HTTP 400 invalid_grant.
    /// </summary>
    public async Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var body = new { refresh_token = refreshToken };
        using var resp = await _http.PostAsJsonAsync(_prefix + "/auth/refresh", body, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return (await resp.Content.ReadFromJsonAsync<TokenResponse>(ct).ConfigureAwait(false))!;

        // Only a 400 whose body says invalid_grant means the refresh chain is dead; any other 400,
        // or an unparsable body, falls through to the generic ApiException.
        if (resp.StatusCode == HttpStatusCode.BadRequest)
        {
            OAuthError? err = null;
            try { err = await resp.Content.ReadFromJsonAsync<OAuthError>(ct).ConfigureAwait(false); }
            catch (System.Text.Json.JsonException) { }
            if (err?.Error == "invalid_grant")
                throw new RefreshChainRevokedException();
        }
        // Refresh failures that are not invalid_grant end up here, for example 401 or 503, and
        // stay retryable from the caller's point of view.
        throw new ApiException(resp.StatusCode, "refresh_failed", $"Refresh failed: HTTP {(int)resp.StatusCode}");
    }

    /// <summary>Best-effort server-side revoke. Throws only on a server error (HTTP 5xx).</summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken ct = default)
    {
        var body = new { refresh_token = refreshToken };
        using var resp = await _http.PostAsJsonAsync(_prefix + "/auth/revoke", body, ct).ConfigureAwait(false);
        // Best-effort: client errors are tolerated; we deliberately do not call EnsureSuccess here.
        if ((int)resp.StatusCode >= 500)
            throw new ApiException(resp.StatusCode, "revoke_failed", "Server error during revoke.");
    }
}
