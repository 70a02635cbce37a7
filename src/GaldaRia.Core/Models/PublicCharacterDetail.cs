namespace GaldaRia.Core.Models;

/// <summary>Full public-safe character profile.</summary>
public sealed record PublicCharacterDetail(
    Guid CharacterId,
    string Name,
    string? Pronouns,
    DateOnly? Birthday,
    int? Age,
    string? PlayStyle,
    string Status,
    string? Background,
    string? Personality,
    string? Appearance,
    string? ImageUrl,
    DateTime? CreatedAt,
    DateTime? ApprovedAt,
    DateTime? GraveyardedAt,
    string? GraveyardStory,
    bool IsOnlineNow,
    double HoursPlayed,
    DateTime? LastPlayedAt,
    string? InGameName,
    Dictionary<string, int> Skills,
    CharacterDetailStats Stats,
    string? DiscordUsername,
    int? HeightCm = null);
