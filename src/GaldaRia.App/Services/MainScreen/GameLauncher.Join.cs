using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>
/// The one-click join: fetch the reservation's login from WLP, start the game if it is not
/// running, wait for its join bridge and hand the login over.
/// </summary>
public sealed partial class GameLauncher
{
    private static readonly TimeSpan BridgePollInterval = TimeSpan.FromSeconds(1);

    private async Task<GameLaunchResult> JoinFromWlpAsync(QueueMe queueState, bool linkedTravel, CancellationToken ct)
    {
        if (queueState?.EntryId is not { } entryId)
            return new GameLaunchResult(GameLaunchOutcome.Failed, "There is no queue reservation to join.");

        var details = await _queue.GetLaunchDetailsAsync(entryId, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(details.Username) || string.IsNullOrEmpty(details.Password))
            return new GameLaunchResult(GameLaunchOutcome.NoCredentials, "WLP sent no game login for this reservation.");

        // Returns without starting anything when the game already runs; the join goes to that game.
        await _runtime.LaunchAsync(ct).ConfigureAwait(false);

        // The login is only good until it expires, so that is as long as the game may take to get ready.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(details.ExpiresAt - DateTimeOffset.UtcNow is { Ticks: > 0 } left ? left : TimeSpan.Zero);
        using var ipc = await ConnectWhenReadyAsync(ct, deadline.Token).ConfigureAwait(false);

        var answer = await ipc.JoinAsync(details.Host, details.Port, details.Username, details.Password,
            details.ExpiresAt, linkedTravel ? queueState.LinkedTravelId : null, deadline.Token).ConfigureAwait(false);
        _log.LogInformation("Join handed to Project Zomboid ({Answer}).", answer);

        if (_prefs.Current.AutoLaunchProjectPal && PzJoinRuntime.HasProjectPalAssets)
        {
            var palError = await OpenProjectPalAsync(ipc, ct).ConfigureAwait(false);
            if (palError is not null) _log.LogInformation("Project Pal did not open on its own: {Reason}", palError);
        }
        return new GameLaunchResult(GameLaunchOutcome.Launched);
    }

    /// <summary>
    /// Retries until the game has written its endpoint and its join bridge answers "ready"; a
    /// game still starting has no endpoint yet or refuses the connection.
    /// </summary>
    private async Task<PzJoinIpc> ConnectWhenReadyAsync(CancellationToken ct, CancellationToken deadline)
    {
        try
        {
            while (true)
            {
                var ipc = new PzJoinIpc();
                try
                {
                    await ipc.ConnectAsync(_runtime.EndpointPath, _runtime.IsExpectedProcess, deadline).ConfigureAwait(false);
                    while (!await ipc.IsReadyAsync(deadline).ConfigureAwait(false))
                        await Task.Delay(BridgePollInterval, deadline).ConfigureAwait(false);
                    return ipc;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException or JsonException)
                {
                    ipc.Dispose();
                }
                catch
                {
                    ipc.Dispose();
                    throw;
                }
                await Task.Delay(BridgePollInterval, deadline).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Project Zomboid did not get ready to join before the login expired.");
        }
    }
}
