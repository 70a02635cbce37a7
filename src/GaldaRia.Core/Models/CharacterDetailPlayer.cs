namespace GaldaRia.Core.Models;

/// <summary>
/// Player who owns a character, as part of the character detail.
/// </summary>
public sealed record CharacterDetailPlayer(
    Guid PlayerId,
    string? Username,
    double HoursPlayed,
    DateTime? LastPlayedAt,
    bool IsOnlineNow,
    string? InGameName);
