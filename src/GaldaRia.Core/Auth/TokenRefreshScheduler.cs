/*
 * Loads stored tokens once at startup, then asks AuthService for the access token every minute
 * while signed in and discards the result. Each failure is logged, and the loop keeps running
 * until the host stops.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GaldaRia.Core.Auth;

/// <summary>
/// Background service that proactively refreshes the access token before it expires, so callers
/// rarely hit the on-expiry path.
/// </summary>
public sealed class TokenRefreshScheduler : BackgroundService
{
    private readonly AuthService _auth;
    private readonly LauncherOptions _options;
    private readonly ILogger<TokenRefreshScheduler> _log;

    public TokenRefreshScheduler(
        AuthService auth,
        IOptions<LauncherOptions> options,
        ILogger<TokenRefreshScheduler> log)
    {
        _auth = auth;
        _options = options.Value;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs once before the loop. If it throws, ExecuteAsync ends and no tick ever runs.
        await _auth.LoadFromStoreAsync(stoppingToken).ConfigureAwait(false);

        // The period is fixed at one minute and does not depend on the token's lifetime.
        TimeSpan tick = TimeSpan.FromMinutes(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_auth.IsSignedIn)
                {
                    await _auth.GetAccessTokenAsync(stoppingToken).ConfigureAwait(false);
                }
            }
            catch (RefreshChainRevokedException)
            {
                // A revoked refresh chain is logged at information level rather than as a warning,
                // and the loop continues.
                _log.LogInformation("Refresh chain revoked; user must re-auth.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Background refresh tick failed.");
            }

            // A cancellation raised inside GetAccessTokenAsync is caught above and logged as a
            // warning. This delay then throws at once, which ends the loop.
            try { await Task.Delay(tick, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
