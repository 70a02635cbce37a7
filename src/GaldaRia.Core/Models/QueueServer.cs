namespace GaldaRia.Core.Models;

/// <summary>
/// Server option a character can queue for. Enabled and MeetsQueueRole tell whether
/// queueing is possible; SeasonId/SeasonName name the season the character uses on
/// that server, and QueueUnavailableReason says why the character can't be queued.
/// </summary>
public sealed record QueueServer(
    Guid Id,
    string Name,
    bool Enabled,
    bool MeetsQueueRole,
    Guid? SeasonId = null,
    string? SeasonName = null,
    string? QueueUnavailableReason = null);

/// <summary>A season available for a server.</summary>
public sealed record QueueSeason(Guid Id, string Name);
