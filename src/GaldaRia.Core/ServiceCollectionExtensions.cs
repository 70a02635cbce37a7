using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;

namespace GaldaRia.Core;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the launcher core: the auth service, the token refresh scheduler, the named
    /// HttpClients (unauthenticated for device flow and auth, bearer-authenticated for the rest)
    /// and the API clients.
    /// </summary>
    public static IServiceCollection AddLauncherCore(this IServiceCollection services)
    {
        // A singleton, so every client and the refresh scheduler share one auth state.
        services.AddSingleton<AuthService>();
        services.AddHostedService<TokenRefreshScheduler>();
        services.AddTransient<BearerHandler>();

        services.AddHttpClient("DeviceFlow", ConfigureBaseAddress);
        services.AddHttpClient("Auth", ConfigureBaseAddress);
        // Only this client carries BearerHandler; DeviceFlow and Auth stay unauthenticated so
        // sign-in and token refresh never need a token.
        services.AddHttpClient("Authed", ConfigureBaseAddress)
            .AddHttpMessageHandler<BearerHandler>();

        // Each call asks the factory for a fresh client of the named configuration; the factory
        // pools the underlying handlers.
        static HttpClient Client(IServiceProvider sp, string name) =>
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(name);
        // Options are read at resolve time, so every transient client picks up the bound values
        // when it is created.
        static LauncherOptions Options(IServiceProvider sp) => sp.GetRequiredService<IOptions<LauncherOptions>>().Value;

        // The device-flow and auth clients take the version prefix.
        services.AddTransient(sp => new DeviceFlowClient(Client(sp, "DeviceFlow"), Options(sp).ApiVersionPrefix));
        services.AddTransient(sp => new AuthClient(Client(sp, "Auth"), Options(sp).ApiVersionPrefix));

        // The authenticated clients pick their endpoint contract from UsesWlp.
        services.AddTransient(sp => new MeClient(Client(sp, "Authed"), Options(sp).UsesWlp));
        services.AddTransient(sp => new QueueClient(Client(sp, "Authed"), Options(sp).UsesWlp));
        services.AddTransient(sp => new ServerClient(Client(sp, "Authed"), Options(sp).UsesWlp));
        services.AddTransient(sp => new PlayersClient(Client(sp, "Authed"), Options(sp).UsesWlp));

        return services;
    }

    private static void ConfigureBaseAddress(IServiceProvider sp, HttpClient http)
    {
        var opts = sp.GetRequiredService<IOptions<LauncherOptions>>().Value;
        http.BaseAddress = new Uri(opts.ApiBaseUrl);
        // Every named client gets the same agent string, 30-second timeout and base address, so
        // changing ApiBaseUrl moves all clients together.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GaldaRia/0.1");
        http.Timeout = TimeSpan.FromSeconds(30);
    }
}
