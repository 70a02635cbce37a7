/*
 * Immutable player data: an account's username, password and type, plus optional details of one
 * character, its queue servers and its season.
 */
namespace GaldaRia.Core.Models
{
    /// <summary>
    /// The last five parameters have defaults, so callers can leave them out. CanUseCredentials is
    /// then true and the other four are null.
    /// </summary>
    public sealed record Player(
        Guid PlayerId,
        string Username,
        string Password,
        PlayerType Type,
        Guid? CharacterId,
        string? CharacterName,
        CharacterStatus? CharacterStatus,
        string? CharacterImageUrl,
        bool IsOnlineNow,
        DateTime? LastPlayedAt,
        IReadOnlyList<QueueServer>? QueueServers = null,
        Guid? SeasonId = null,
        string? SeasonName = null,
        IReadOnlyList<string>? UnavailableReasons = null,
        bool CanUseCredentials = true);
}
