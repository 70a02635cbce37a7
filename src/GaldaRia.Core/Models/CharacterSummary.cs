/*
 * Immutable record of one character's profile fields, online flag and optional last-played time.
 */
namespace GaldaRia.Core.Models;

public sealed record CharacterSummary(
    Guid CharacterId,
    string Name,
    string Pronouns,
    int Age,
    string PlayStyle,
    string Status,
    string ImageUrl,
    bool IsOnlineNow,
    DateTime? LastPlayedAt);
