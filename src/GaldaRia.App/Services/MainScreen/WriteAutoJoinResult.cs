/*
 * Pairs an auto-join write outcome with an optional error message.
 */
namespace GaldaRia.App.Services.MainScreen;

public enum WriteAutoJoinOutcome
{
    Wrote,
    NoServerInfo,
    NoCredentials,
    Failed,
}

public sealed record WriteAutoJoinResult(WriteAutoJoinOutcome Outcome, string? ErrorMessage = null);
