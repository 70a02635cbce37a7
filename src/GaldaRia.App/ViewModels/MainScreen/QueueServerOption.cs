/*
 * Server choice for a queue; joinable when no unavailability reason is given.
 */
using System;

namespace GaldaRia.App.ViewModels.MainScreen;

public sealed record QueueServerOption(Guid Id, string Name, string? UnavailableReason)
{
    public bool CanJoin => UnavailableReason is null;
}
