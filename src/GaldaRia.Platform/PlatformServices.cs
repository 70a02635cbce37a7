/*
 * Chooses implementations per OS when services are registered. Windows gets DpapiTokenStore and
 * WindowsPzProcessDetector. Other systems get AesFileTokenStore, plus LinuxSteamPz on Linux or the
 * detector that always reports false elsewhere.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaRia.Core.Auth;
using GaldaRia.Platform.Posix;
using GaldaRia.Platform.Windows;

namespace GaldaRia.Platform;

/// <summary>
/// Registers the correct OS-specific implementations of <see cref="ITokenStore"/>, the PZ process detector and the account index store.
/// </summary>
public static class PlatformServices
{
    /// <summary>Register platform-appropriate services.</summary>
    public static IServiceCollection AddPlatformServices(this IServiceCollection services)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ITokenStore, DpapiTokenStore>();
            services.AddSingleton<IPzProcessDetector, WindowsPzProcessDetector>();
        }
        else
        {
            services.AddSingleton<ITokenStore, AesFileTokenStore>();
            if (OperatingSystem.IsLinux())
            {
                services.AddSingleton<IPzProcessDetector, LinuxSteamPz>();
            }
            else
            {
                services.AddSingleton<IPzProcessDetector, NoopPzProcessDetector>();
            }
        }

        // Every platform shares the same account index store, and as a singleton its semaphore
        // covers all consumers.
        services.AddSingleton<IAccountIndexStore, AccountIndexStore>();
        return services;
    }
}
