namespace GaldaRia.App.Services;

/// <summary>
/// Minimal wrapper over the OS shell.
/// </summary>
public interface IShellService
{
    /// <summary>Open a file or folder in the default file manager.</summary>
    bool RevealInFileManager(string path);
}
