/*
 * Connects the launcher to the running game through a short-lived local IPC connection to check a
 * travel handoff, start a join, or open the Project Pal page, and also starts the game standalone.
 * Each public entry point turns failures into a return value instead of throwing: a false
 * readiness flag, a Failed result carrying the exception message, or a user-facing message string.
 * The join and readiness paths open a PzJoinIpc with the runtime's endpoint path and process
 * check, then issue one or two requests under a short timeout linked to the caller's token. Apart
 * from the injected services, no state is kept between calls.
 */
using Microsoft.Extensions.Logging;
using GaldaRia.Core.Api;
using GaldaRia.Core.Models;
using GaldaRia.Platform;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>
/// Launches Project Zomboid straight from a received WLP <see cref="QueueMe"/> handoff, or standalone.
/// </summary>
public sealed partial class GameLauncher : IGameLauncher
{
    private readonly IBrowserLauncher _browser;
    private readonly IPzProcessDetector _pzDetector;
    private readonly ILogger<GameLauncher> _log;
    private readonly QueueClient _queue;
    private readonly PzJoinRuntime _runtime;
    private readonly IUserPreferencesStore _prefs;

    internal GameLauncher(
        IBrowserLauncher browser,
        IPzProcessDetector pzDetector,
        ILogger<GameLauncher> log,
        QueueClient queue,
        PzJoinRuntime runtime,
        IUserPreferencesStore prefs)
    {
        _browser = browser;
        _pzDetector = pzDetector;
        _log = log;
        _queue = queue;
        _runtime = runtime;
        _prefs = prefs;
    }

    /// <summary>
    /// Returns true only when the game's agent reports this travel id as "ready". A 4-second cap
    /// linked to the caller's token covers both the connect and the query. The listed I/O, socket,
    /// JSON and cancellation failures become false, but any other exception type still reaches the
    /// caller.
    /// </summary>
    public async Task<bool> PrepareLinkedTravelAsync(Guid travelId, CancellationToken ct)
    {
        // The connection is disposed on return, so every call reads the descriptor and
        // authenticates again.
        using var ipc = new PzJoinIpc();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            await ipc.ConnectAsync(_runtime.EndpointPath, _runtime.IsExpectedProcess, attempt.Token).ConfigureAwait(false);
            return await ipc.IsTravelReadyAsync(travelId, attempt.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Net.WebSockets.WebSocketException
            or System.Text.Json.JsonException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any exception, including cancellation, is logged and returned as Failed with its message, so
    /// callers check the outcome rather than catch. linkedTravel goes to JoinFromWlpAsync
    /// unchanged.
    /// </summary>
    public async Task<GameLaunchResult> LaunchAsync(
        QueueMe queueState,
        CancellationToken ct = default,
        bool linkedTravel = false)
    {
        try
        {
            // Without WLP the call fails at once, before any contact with the game.
            if (!_queue.UsesWlp)
                return new GameLaunchResult(GameLaunchOutcome.Failed, "One-click join requires WLP.");

            return await JoinFromWlpAsync(queueState, linkedTravel, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "PZ launch failed.");
            return new GameLaunchResult(GameLaunchOutcome.Failed, ex.Message);
        }
    }

    /// <summary>
    /// On success the result is Launched without a message. A failure is logged and returned in the
    /// same way as in LaunchAsync.
    /// </summary>
    public async Task<GameLaunchResult> LaunchStandaloneAsync(CancellationToken ct = default)
    {
        try
        {
            await _runtime.LaunchAsync(ct).ConfigureAwait(false);
            return new GameLaunchResult(GameLaunchOutcome.Launched);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Standalone Project Zomboid launch failed.");
            return new GameLaunchResult(GameLaunchOutcome.Failed, ex.Message);
        }
    }

    /// <summary>
    /// The public overload passes no connection, so the private overload always opens and checks
    /// its own.
    /// </summary>
    public Task<string?> OpenProjectPalAsync(CancellationToken ct = default)
        => OpenProjectPalAsync(null, ct);

    /// <summary>
    /// Returns null once the browser has been asked to open, or otherwise a message for the user.
    /// Any exception is swallowed into a generic retry message, and the debug log records only the
    /// exception type name.
    /// </summary>
    private async Task<string?> OpenProjectPalAsync(
        PzJoinIpc? joinConnection,
        CancellationToken ct)
    {
        if (!PzJoinRuntime.IsSupported || !PzJoinRuntime.HasProjectPalAssets)
            return "Project Pal launch is unavailable. Check the launcher settings.";

        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 6-second budget covers the connect, the URL request and the final check before the
        // browser opens.
        attempt.CancelAfter(TimeSpan.FromSeconds(6));

        try
        {
            // A fresh descriptor read is the fallback path and remains fail-fast if the current game is not present.
            using PzJoinIpc? newConnection = joinConnection is null
                ? new PzJoinIpc()
                : null;
            // Only a connection built here needs the running-process check and the connect. A
            // caller-supplied connection is used as given, and it is not disposed here because the
            // using covers only newConnection.
            if (newConnection is not null)
            {
                if (!_pzDetector.IsPzRunning())
                    return "Start Project Zomboid to open Project Pal.";

                await newConnection.ConnectAsync(_runtime.EndpointPath, _runtime.IsExpectedProcess, attempt.Token)
                    .ConfigureAwait(false);
            }

            // A null URL means the agent answered null or does not know the method, because the
            // request allows a missing method.
            string? url = await (joinConnection ?? newConnection)!.GetProjectPalUrlAsync(attempt.Token)
                .ConfigureAwait(false);
            if (url is null)
                return "Enable Project Pal in Java Mods, then restart Project Zomboid.";
            // If the deadline passed while the URL was being fetched, this throws so the browser
            // does not open late. The catch then returns the retry message.
            attempt.Token.ThrowIfCancellationRequested();
            _browser.Open(url);
            return null;
        }
        catch (Exception ex)
        {
            _log.LogDebug("ProjectPal could not open ({ErrorType}).", ex.GetType().Name);
            return "Couldn’t open Project Pal. If Project Zomboid is starting, wait and try again.";
        }
    }
}
