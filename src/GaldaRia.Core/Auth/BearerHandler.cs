/*
 * Sends each request with the current access token from AuthService as a Bearer header. On a 401
 * it forces one token refresh and resends a copy of the request once. Whatever the second send
 * returns, including another 401, goes back to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaRia.Core.Auth;

/// <summary>
/// Injects Authorization: Bearer &lt;token&gt; and retries once on 401
/// after force-refreshing. Refresh state is shared with AuthService.
/// </summary>
public sealed class BearerHandler : DelegatingHandler
{
    private readonly AuthService _auth;

    public BearerHandler(AuthService auth) => _auth = auth;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // May refresh an expiring token first. A null token means the request is sent with no
        // Authorization header.
        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var resp = await base.SendAsync(request, ct).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.Unauthorized)
            return resp;

        // The first response is not returned, so it is disposed here.
        resp.Dispose();

        // A revoked refresh chain throws out of ForceRefreshAsync and passes through this handler.
        var refreshed = await _auth.ForceRefreshAsync(ct).ConfigureAwait(false);
        if (!refreshed)
            throw new HttpRequestException("Unauthorized; re-auth required.", null, HttpStatusCode.Unauthorized);

        // Replay the request with a cloned message (HttpRequestMessage cannot be re-sent).
        var retry = await CloneAsync(request).ConfigureAwait(false);
        // ForceRefreshAsync returns only a bool, so the new token is read again here.
        var newToken = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (newToken is not null)
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newToken);

        return await base.SendAsync(retry, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The body is fully buffered into memory. Headers are copied without validation, including the
    /// old Authorization header, which the caller then overwrites. HttpRequestOptions is written
    /// through its IDictionary interface.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage src)
    {
        var clone = new HttpRequestMessage(src.Method, src.RequestUri) { Version = src.Version };

        if (src.Content is not null)
        {
            // Read content into memory and rehost it as a fresh StreamContent,
            // preserving original Content-* headers (Content-Type, etc.).
            var ms = new MemoryStream();
            await src.Content.CopyToAsync(ms).ConfigureAwait(false);
            ms.Position = 0;
            var content = new StreamContent(ms);
            foreach (var h in src.Content.Headers)
                content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            clone.Content = content;
        }

        foreach (var h in src.Headers)
            clone.Headers.TryAddWithoutValidation(h.Key, h.Value);

        foreach (var opt in src.Options)
            ((IDictionary<string, object?>)clone.Options)[opt.Key] = opt.Value;

        return clone;
    }
}
