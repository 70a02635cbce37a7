using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GaldaRia.App.Services;

/// <summary>Reveals files through the system's file manager.</summary>
public sealed class ShellService(ILogger<ShellService> log) : IShellService
{
    public bool RevealInFileManager(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", ["-R", path])?.Dispose();
            else
                // xdg-open cannot select a file, so the folder holding it is opened.
                return OpenWithSystem(Directory.Exists(path) ? path : Path.GetDirectoryName(path)!);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Could not reveal {Path}.", path);
            return false;
        }
    }

    /// <summary>Opens a URL, file or folder with the system's default handler.</summary>
    internal static bool OpenWithSystem(string target)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target } };
        using var process = Process.Start(start);
        return process is not null;
    }
}
