/*
 * Runs the device-authorization exchange against the launcher backend: StartAsync fetches the
 * codes, and each PollAsync call makes one token request with the device code. A failed StartAsync
 * raises ApiException. PollAsync maps each OAuth error code to its own exception, so callers can
 * tell "keep waiting" and "back off" apart from a final failure. Both paths read the error body
 * through TryReadOAuthErrorAsync, which always yields an error object.
 */
using System.Net;
using System.Net.Http.Json;
using GaldaRia.Core.Auth;

namespace GaldaRia.Core.Api;

/// <summary>
/// Typed client for <c>/api/v1/device/code</c> and <c>/api/v1/device/token</c>.
/// Named HttpClient name: "DeviceFlow".
/// </summary>
public sealed class DeviceFlowClient
{
    public const string HttpClientName = "DeviceFlow";
    private readonly HttpClient _http;
    private readonly string _prefix;

    public DeviceFlowClient(HttpClient http, string prefix = "/api/v1")
    {
        _http = http;
        _prefix = prefix;
    }

    /// <summary>Begin a Device Authorization Flow exchange; returns codes + intervals.</summary>
    public async Task<DeviceCodeResponse> StartAsync(CancellationToken ct = default)
    {
        // The device code endpoint takes no parameters, so an empty JSON object "{}" is posted.
        var body = new { };
        using var resp = await _http.PostAsJsonAsync(_prefix + "/device/code", body, ct).ConfigureAwait(false);
        // Must run before reading the body, so an error payload is never deserialized as a
        // DeviceCodeResponse.
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return (await resp.Content.ReadFromJsonAsync<DeviceCodeResponse>(ct).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Poll the token endpoint once. Returns the TokenResponse on success; throws one of the
    /// OAuth exceptions on the named error codes.
    /// </summary>
    public async Task<TokenResponse> PollAsync(string deviceCode, CancellationToken ct = default)
    {
        var body = new
        {
            grant_type = "urn:ietf:params:oauth:grant-type:device_code",
            device_code = deviceCode,
        };
        using var resp = await _http.PostAsJsonAsync(_prefix + "/device/token", body, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
            return (await resp.Content.ReadFromJsonAsync<TokenResponse>(ct).ConfigureAwait(false))!;

        // Any non-2xx status reaches here, 5xx included, and is classified only by the body's
        // error code.
        var err = await TryReadOAuthErrorAsync(resp, ct).ConfigureAwait(false);
        // Both pending codes share one exception type, with SlowDown set only for slow_down.
        // Unrecognized codes, including the "unknown_error" fallback, pass through with the
        // server's description.
        throw err.Error switch
        {
            "authorization_pending" => new OAuthPendingException(slowDown: false),
            "slow_down"             => new OAuthPendingException(slowDown: true),
            "access_denied"         => new AccessDeniedException(),
            "expired_token"         => new DeviceCodeExpiredException(),
            "invalid_grant"         => new AuthException("invalid_grant", "Device code already consumed or unknown."),
            _                       => new AuthException(err.Error, err.ErrorDescription),
        };
    }

    private static async Task<OAuthError> TryReadOAuthErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // A body that reads as JSON null, or fails to read at all, becomes a synthetic error that
        // carries the status. For example, a 502 with an HTML page gives ("unknown_error", "HTTP
        // 502").
        try { return await resp.Content.ReadFromJsonAsync<OAuthError>(ct).ConfigureAwait(false) ?? new OAuthError("unknown_error", $"HTTP {(int)resp.StatusCode}"); }
        catch { return new OAuthError("unknown_error", $"HTTP {(int)resp.StatusCode}"); }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var err = await TryReadOAuthErrorAsync(resp, ct).ConfigureAwait(false);
        // Falls back to the error code as the message when the server sent no description.
        throw new ApiException(resp.StatusCode, err.Error, err.ErrorDescription ?? err.Error);
    }
}

/// <summary><c>authorization_pending</c> or <c>slow_down</c> -- tell the service to back off.</summary>
public sealed class OAuthPendingException : Exception
{
    public bool SlowDown { get; }
    /// <summary>
    /// The exception message is the OAuth code itself, so logs show which of the two arrived.
    /// </summary>
    public OAuthPendingException(bool slowDown) : base(slowDown ? "slow_down" : "authorization_pending") => SlowDown = slowDown;
}
