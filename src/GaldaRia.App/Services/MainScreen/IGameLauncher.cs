using GaldaRia.Core.Models;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>Launches the game.</summary>
public interface IGameLauncher
{
    /// <summary>
    /// Prepares a linked travel identified by <paramref name="travelId"/>.
    /// </summary>
    Task<bool> PrepareLinkedTravelAsync(Guid travelId, CancellationToken ct);

    /// <summary>
    /// The token comes before linkedTravel, so passing linkedTravel by position also means passing
    /// a token.
    /// </summary>
    Task<GameLaunchResult> LaunchAsync(QueueMe queueState, CancellationToken ct = default, bool linkedTravel = false);

    /// <summary>Launch the game without a queue.</summary>
    Task<GameLaunchResult> LaunchStandaloneAsync(CancellationToken ct = default);

    /// <summary>
    /// The result is nullable, so callers must handle a null string.
    /// </summary>
    Task<string?> OpenProjectPalAsync(CancellationToken ct = default);
}
