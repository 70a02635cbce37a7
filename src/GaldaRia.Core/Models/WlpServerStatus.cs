namespace GaldaRia.Core.Models;

/// <summary>
/// A server's live status: state, whether its world is ready, online count,
/// capacity and queue length. QueueCapacity is optional.
/// </summary>
public sealed record WlpServerStatus(
    Guid ServerId,
    bool Enabled,
    string State,
    bool WorldReady,
    int? OnlineCount,
    int? Capacity,
    int QueueLength,
    int? QueueCapacity = null);
