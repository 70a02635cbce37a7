namespace GaldaRia.App.Services;

/// <summary>Opens URLs in the default browser through the system's opener.</summary>
public sealed class BrowserLauncher : IBrowserLauncher
{
    public void Open(string url) => ShellService.OpenWithSystem(url);
}
