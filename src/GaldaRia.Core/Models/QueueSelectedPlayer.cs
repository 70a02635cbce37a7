/*
 * Immutable record for the player chosen on a queue entry; the character fields are nullable.
 */
namespace GaldaRia.Core.Models;

public sealed record QueueSelectedPlayer(
    Guid PlayerId,
    string Username,
    string Password,
    PlayerType Type,
    bool IsOnlineNow,
    bool IsCreated,
    Guid? CharacterId,
    string? CharacterName,
    string? CharacterImageUrl
);
