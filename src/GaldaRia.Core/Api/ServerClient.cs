/*
 * Issues JSON GET requests through a supplied HttpClient and deserializes the server info, a
 * server status and an array of launcher server statuses with shared serializer options. The paths
 * are relative, so they resolve against the client's base address.
 */
using System.Net.Http.Json;
using GaldaRia.Core.Models;

namespace GaldaRia.Core.Api;

/// <summary>Starter queries against Server's /api/v1 + /api/launcher/v1 surface.</summary>
public sealed class ServerClient
{
    public const string HttpClientName = "Authed";

    private readonly HttpClient _http;
    /// <summary>
    /// When true, GetStatusAsync returns a completed null result without sending a request; the
    /// other two queries ignore this flag.
    /// </summary>
    private readonly bool _wlp;

    public ServerClient(HttpClient http, bool wlp = false)
    {
        _http = http;
        _wlp = wlp;
    }

    public Task<ServerInfo?> GetAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<ServerInfo>("/api/v1/server", JsonDefaults.Options, ct);

    /// <summary>Self-hosted only.</summary>
    public Task<ServerStatus?> GetStatusAsync(CancellationToken ct = default) =>
        _wlp
            ? Task.FromResult<ServerStatus?>(null)
            : _http.GetFromJsonAsync<ServerStatus>("/api/v1/server/status", JsonDefaults.Options, ct);

    public Task<WlpServerStatus[]?> GetWlpStatusesAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<WlpServerStatus[]>("/api/launcher/v1/servers", JsonDefaults.Options, ct);
}
