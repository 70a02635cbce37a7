/*
 * Locates a Steam install directory holding projectzomboid.jar on Linux and recognises a matching
 * running process. FindGameDirectory walks candidate Steam roots and their library folders,
 * reading VDF and ACF values through one regex, and returns the first directory that also holds
 * the bundled java and the JSON file. IsPzRunning narrows all processes by name, then
 * IsExpectedProcess confirms each through /proc: the executable link must lead back to a directory
 * containing the jar.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace GaldaRia.Platform.Posix;

[SupportedOSPlatform("linux")]
public sealed partial class LinuxSteamPz : IPzProcessDetector
{
    private const string GameJar = "projectzomboid.jar";
    private const string GameClass = "zombie.gameStates.MainScreenState";

    private static readonly string[] Launchers =
    {
        "projectzomboid.sh", "ProjectZomboid64", "projectzomboid64", "projectzomboid",
    };

    /// <summary>
    /// Matches a quoted path or installdir key, whitespace, then a quoted value where a backslash
    /// may escape a quote or a backslash; a line such as "path" "/mnt/lib" yields key path and
    /// value /mnt/lib.
    /// </summary>
    [GeneratedRegex("\"(?<key>path|installdir)\"\\s+\"(?<value>(?:\\\\[\"\\\\]|[^\"\\\\])*)\"")]
    private static partial Regex SteamPaths();

    public static string? FindGameDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.Combine(home, ".local", "share");
        var steamRoots = new[]
        {
            Path.Combine(dataHome, "Steam"),
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".steam", "root"),
        };

        // Each existing root contributes its own steamapps first, then steamapps under every
        // absolute path listed in its libraryfolders.vdf; relative entries are dropped and
        // identical strings are kept once.
        var appDirs = steamRoots
            .Where(Directory.Exists)
            .Select(root => Path.Combine(root, "steamapps"))
            .SelectMany(apps => SteamValues(Path.Combine(apps, "libraryfolders.vdf"), "path")
                .Where(Path.IsPathFullyQualified)
                .Select(path => Path.Combine(path, "steamapps"))
                .Prepend(apps))
            .Distinct(StringComparer.Ordinal);

        foreach (var appsDir in appDirs)
        {
            var manifest = Path.Combine(appsDir, "appmanifest_108600.acf");
            var name = SteamValues(manifest, "installdir").FirstOrDefault();
            // installdir must be one plain folder name; empty values, dot entries and anything
            // with a separator are skipped so the path stays under steamapps/common.
            if (string.IsNullOrEmpty(name) || name is "." or ".." || Path.GetFileName(name) != name) continue;

            var common = Path.Combine(appsDir, "common", name);
            // The jar may sit directly in common/<name> or in a projectzomboid subfolder; the
            // chosen folder must also hold jre64/bin/java and ProjectZomboid64.json.
            var gameDirectory = File.Exists(Path.Combine(common, GameJar)) ? common : Path.Combine(common, "projectzomboid");
            if (File.Exists(Path.Combine(gameDirectory, GameJar)) &&
                File.Exists(Path.Combine(gameDirectory, "jre64", "bin", "java")) &&
                File.Exists(Path.Combine(gameDirectory, "ProjectZomboid64.json")))
                return gameDirectory;
        }
        return null;
    }

    private static string[] SteamValues(string path, string key)
    {
        try
        {
            // Escaped quotes and backslashes are turned back into plain ones; a missing file
            // raises an IOException subtype, so it yields an empty array.
            return SteamPaths().Matches(File.ReadAllText(path))
                .Where(match => match.Groups["key"].Value == key)
                .Select(match => match.Groups["value"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\"))
                .ToArray();
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    public bool IsPzRunning()
    {
        var processes = Process.GetProcesses();
        try
        {
            // The name filter is a cheap first pass, and only its survivors reach the /proc
            // checks; the finally block disposes every Process object, inspected or not.
            return processes.Any(process =>
                (process.ProcessName == "java" || process.ProcessName.StartsWith("projectzomboid", StringComparison.OrdinalIgnoreCase)) &&
                IsExpectedProcess(process.Id));
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    public static bool IsExpectedProcess(int pid)
    {
        if (pid <= 0) return false;
        var root = $"/proc/{pid}";
        try
        {
            // With returnFinalTarget false only the exe link itself is read, giving the binary
            // path the kernel reports.
            var exe = File.ResolveLinkTarget(Path.Combine(root, "exe"), returnFinalTarget: false)?.FullName;
            if (exe is null) return false;

            var executable = Path.GetFileName(exe);
            var install = Path.GetDirectoryName(exe);
            // A java binary must sit at <install>/jre64/bin/java, and its NUL-separated cmdline
            // must contain the main class as a whole argument; install then moves up two levels,
            // so /g/pz/jre64/bin/java gives /g/pz.
            if (executable == "java")
            {
                var jre64 = Path.GetDirectoryName(install);
                if (Path.GetFileName(install) != "bin" || Path.GetFileName(jre64) != "jre64" ||
                    !File.ReadAllText(Path.Combine(root, "cmdline")).Split('\0').Contains(GameClass))
                    return false;
                install = Path.GetDirectoryName(jre64);
            }
            else if (!Launchers.Contains(executable)) return false;

            // Both branches end by requiring projectzomboid.jar in the install directory, so a
            // matching name alone is not enough; an unreadable /proc entry returns false.
            return install is not null && File.Exists(Path.Combine(install, GameJar));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
