namespace GaldaRia.Core.Auth;

/// <summary>Snapshot of an OAuth token set returned by the API (or persisted locally).</summary>
public sealed record TokenSet(string AccessToken, string RefreshToken, DateTimeOffset AccessExpiresAt)
{
    /// <summary>True if the access token is within <paramref name="leeway"/> of expiry.</summary>
    public bool IsExpired(TimeSpan leeway) => DateTimeOffset.UtcNow + leeway >= AccessExpiresAt;
}
