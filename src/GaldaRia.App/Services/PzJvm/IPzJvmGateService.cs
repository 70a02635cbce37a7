/*
 * Contract for an asynchronous check awaited before the game is launched.
 */
namespace GaldaRia.App.Services.PzJvm;

public interface IPzJvmGateService
{
    Task EnsureBeforeLaunchAsync(CancellationToken ct = default);
}
