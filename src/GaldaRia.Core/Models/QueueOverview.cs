/*
 * Immutable records for a server's queue numbers, status flags and connection details.
 */
namespace GaldaRia.Core.Models;

/// <summary>
/// Nullable wait times keep an absent value apart from zero seconds.
/// </summary>
public sealed record QueueOverview(
    int Length,
    int OpenSpots,
    double? AverageWaitSeconds,
    double? MaxWaitSeconds,
    double? EstimatedWaitSeconds
);

public sealed record ServerStatus(
    int State,
    bool IsOnline,
    bool IsOffline,
    bool IsRestarting,
    bool NeedsReboot,
    bool CanStaffLogin,
    bool CanPlayersLogin,
    int DropBackMinutes,
    int MaxDropBacksPerSession
);

/// <summary>
/// Port may be null beside a PortRange string; nothing here reconciles the two.
/// </summary>
public sealed record ServerInfo(
    string Host,
    int? Port,
    string PortRange,
    string? Password
);
