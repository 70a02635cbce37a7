namespace GaldaRia.App.Services;

/// <summary>Spaces out automatic update checks.</summary>
public static class UpdateCheckPolicy
{
    public static TimeSpan Interval { get; } = TimeSpan.FromHours(6);

    /// <summary>True when the last check is recent enough to skip another.</summary>
    public static bool IsWithinInterval(DateTimeOffset? last) =>
        last is { } at && DateTimeOffset.UtcNow - at < Interval;
}
