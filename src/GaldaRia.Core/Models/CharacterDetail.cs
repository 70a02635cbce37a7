namespace GaldaRia.Core.Models;

/// <summary>
/// Character detail as returned by the API.
/// </summary>
public sealed record CharacterDetail(
    Guid CharacterId,
    string? Name,
    string? Pronouns,
    DateOnly? Birthday,
    int? Age,
    string? PlayStyle,
    string? Status,
    string? Background,
    string? Personality,
    string? Appearance,
    string? ImageUrl,
    DateTime? CreatedAt,
    DateTime? ApprovedAt,
    CharacterDetailPlayer Player,
    Dictionary<string, int> Skills,
    CharacterDetailStats Stats,
    int? HeightCm = null);
