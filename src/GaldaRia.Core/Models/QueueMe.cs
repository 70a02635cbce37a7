/*
 * Immutable positional record holding one member's queue state: position, session timestamps,
 * selected player, server details and permissions for queue actions.
 */
namespace GaldaRia.Core.Models;

/// <summary>
/// Every parameter after the first twelve has a default of null, false or zero, so callers can pass
/// only the twelve required values.
/// </summary>
public sealed record QueueMe(
    bool InQueue,
    bool HasActiveSession,
    SessionState SessionState,
    int Position,
    DateTime? JoinAt,
    DateTime? JoinGameTime,
    DateTime? LeaveGameTime,
    bool DidSwapFromPlayer,
    bool DidExtendLoginChance,
    int DropBacksUsedThisSession,
    QueueSelectedPlayer SelectedPlayer,
    ServerInfo ServerInfo,
    Guid? EntryId = null,
    DateTimeOffset? ExpiresAt = null,
    bool? MemberCanLeave = null,
    bool Paused = false,
    string? ServerName = null,
    Guid? ServerId = null,
    string? WlpStatus = null,
    string? Message = null,
    Guid? LinkedTravelId = null,
    bool MemberCanDropBack = false,
    bool MemberCanExtendLogin = false,
    int MaxDropBackPositions = 0
);
