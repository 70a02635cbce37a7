using System.Diagnostics;
using System.Text.Json;

namespace GaldaRia.App.Services.PzJvm;

/// <summary>
/// Builds the command that starts the game on its own Java runtime: the game's launch settings
/// from <c>ProjectZomboid64.json</c>, with the heap and collector the launcher chose and the
/// launcher's own JVM arguments.
/// </summary>
public static class PzManagedLaunch
{
    private const string MainClass = "zombie.gameStates.MainScreenState";

    public static ProcessStartInfo CreateWindows(string gameDirectory, string[] arguments, int heapGiB, bool useG1) =>
        Create(gameDirectory, Path.Combine(gameDirectory, "jre64", "bin", "java.exe"), ';', arguments, heapGiB, useG1);

    public static ProcessStartInfo CreateLinux(string gameDirectory, string[] arguments, int heapGiB, bool useG1) =>
        Create(gameDirectory, Path.Combine(gameDirectory, "jre64", "bin", "java"), ':', arguments, heapGiB, useG1);

    private static ProcessStartInfo Create(
        string gameDirectory, string java, char separator, string[] arguments, int heapGiB, bool useG1)
    {
        var settingsPath = Path.Combine(gameDirectory, "ProjectZomboid64.json");
        using var settings = JsonDocument.Parse(File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}");
        var root = settings.RootElement;
        string[] List(string name) => root.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.GetString() ?? "").ToArray()
            : [];

        var start = new ProcessStartInfo(java) { WorkingDirectory = gameDirectory, UseShellExecute = false };
        // The game's own heap and collector flags give way to the launcher's choice.
        foreach (var vmArg in List("vmArgs").Where(arg => !arg.StartsWith("-Xmx") && !arg.StartsWith("-Xms")
                                                          && !(arg.StartsWith("-XX:+Use") && arg.EndsWith("GC"))))
            start.ArgumentList.Add(vmArg);
        start.ArgumentList.Add($"-Xms{heapGiB}g");
        start.ArgumentList.Add($"-Xmx{heapGiB}g");
        start.ArgumentList.Add(useG1 ? "-XX:+UseG1GC" : "-XX:+UseZGC");
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        if (List("classpath") is { Length: > 0 } classpath)
        {
            start.ArgumentList.Add("-cp");
            start.ArgumentList.Add(string.Join(separator, classpath));
        }
        // The process detector recognises the game by this main class among its arguments.
        start.ArgumentList.Add(MainClass);
        return start;
    }
}
