using System.Net.Http.Json;
using GaldaRia.Core;
using GaldaRia.Core.Api;
using GaldaRia.Core.Auth;
using GaldaRia.Platform;
using GaldaRia.Stubs.PortalServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>The Core services of one launcher, composed as the program composes them.</summary>
public sealed class Launcher(ServiceProvider sp)
{
    public T Get<T>() where T : notnull => sp.GetRequiredService<T>();
    public AuthService Auth => Get<AuthService>();
    public MeClient Me => Get<MeClient>();
    public QueueClient Queue => Get<QueueClient>();
    public ServerClient Servers => Get<ServerClient>();
    public PlayersClient Players => Get<PlayersClient>();
    public Task<TokenSet?> Tokens() => Get<ITokenStore>().LoadAsync(Auth.ActiveAccountId!).AsTask();
}

/// <summary>
/// Per test: a TempHome, the portal stand-in in-process on a free port, and launchers against it.
/// </summary>
public abstract class PortalTest : IAsyncLifetime
{
    public const string Legacy = "/api/v1", Wlp = LauncherOptions.WlpApiPrefix, Ann = World.Ann, Bob = World.Bob;
    protected static Guid G(int n) => World.G(n);

    protected readonly TempHome Home = new();
    private readonly List<ServiceProvider> _providers = [];
    private WebApplication _app = null!;
    protected readonly HttpClient Stub = new();

    public async Task InitializeAsync()
    {
        _app = Portal.Create(0);
        await _app.StartAsync();
        Stub.BaseAddress = new Uri(_app.Urls.First());
    }

    public virtual async Task DisposeAsync()
    {
        foreach (var sp in _providers) await sp.DisposeAsync();
        await _app.DisposeAsync();
        Stub.Dispose();
        Home.Dispose();
    }

    /// <summary>A launcher on the given contract; a second one over the same home is a restart.</summary>
    protected Launcher Start(string prefix = Wlp)
    {
        var sp = new ServiceCollection().AddLogging()
            .Configure<LauncherOptions>(o => { o.ApiBaseUrl = Stub.BaseAddress!.ToString(); o.ApiVersionPrefix = prefix; })
            .AddLauncherCore().AddPlatformServices().BuildServiceProvider();
        _providers.Add(sp);
        return new Launcher(sp);
    }

    /// <summary>Calls the stand-in's control surface.</summary>
    protected async Task Control(string path, object? body = null) =>
        (await Stub.PostAsJsonAsync("/__stub/" + path, body)).EnsureSuccessStatusCode();

    /// <summary>Starts sign-in and hands the shown user code to <paramref name="act"/>; returns the running sign-in.</summary>
    protected async Task<Task> BeginSignIn(Launcher l, Func<string, Task> act)
    {
        var shown = new TaskCompletionSource<string>();
        var run = l.Auth.SignInAsync(code => shown.SetResult(code.UserCode));
        await act(await shown.Task);
        return run;
    }

    /// <summary>Device-flow sign-in approved for a member (about one poll interval, 1 s).</summary>
    protected async Task<string> SignIn(Launcher l, string member = Ann)
    {
        await await BeginSignIn(l, code => Control($"device/{code}/approve?member={member}"));
        return l.Auth.ActiveAccountId!;
    }

    private sealed record Hit(string Method, string Path, string UserAgent, bool Auth, int Status);

    /// <summary>The stand-in's request log as "METHOD path status", from entry <paramref name="skip"/> on.</summary>
    protected async Task<string[]> Log(int skip = 0) =>
        (await Stub.GetFromJsonAsync<Hit[]>("/__stub/requests"))!.Skip(skip).Select(h => $"{h.Method} {h.Path} {h.Status}").ToArray();

    protected async Task<bool> AllFromLauncher() =>
        (await Stub.GetFromJsonAsync<Hit[]>("/__stub/requests"))!.All(h => h.UserAgent == "GaldaRia/0.1");
}
