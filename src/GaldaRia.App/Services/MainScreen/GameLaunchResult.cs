/*
 * Pairs a game launch outcome with an optional error message.
 */
using GaldaRia.Core;
using GaldaRia.Platform;

namespace GaldaRia.App.Services.MainScreen;

public sealed record GameLaunchResult(GameLaunchOutcome Outcome, string? ErrorMessage = null);
