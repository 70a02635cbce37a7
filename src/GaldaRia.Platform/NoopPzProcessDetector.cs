namespace GaldaRia.Platform;

/// <summary>
/// Fallback detector for OSes where we don't support attached-mode detection.
/// Always returns <see langword="false"/>, so the launcher treats every player
/// as detached.
/// </summary>
public sealed class NoopPzProcessDetector : IPzProcessDetector
{
    /// <inheritdoc />
    public bool IsPzRunning() => false;
}
