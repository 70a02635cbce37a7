/*
 * Decides whether Project Zomboid is running by scanning processes under several executable names,
 * in order. Native game and launcher names count when any instance has not exited. java and javaw
 * processes count only when their main module is the game's own executable or its bundled jre64
 * Java, inside the game directory found by WindowsSteamPz. IsExpectedProcess applies the same path
 * check to a single process id.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1031 // never let a detection failure escape

namespace GaldaRia.Platform.Windows;

/// <summary>
/// Windows implementation of <see cref="IPzProcessDetector"/> using
/// <see cref="Process.GetProcessesByName"/> with a couple of name candidates.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPzProcessDetector(ILogger<WindowsPzProcessDetector> log) : IPzProcessDetector
{
    /// <summary>
    /// Executable names to look for, in priority order. Project Zomboid's launcher and
    /// engine use a few different names depending on how it was started.
    /// </summary>
    private static readonly string[] CandidateNames =
    [
        "ProjectZomboid64",
        "ProjectZomboid32",
        "PZGameLauncher",
        "java",
        "javaw",
    ];

    private readonly ILogger<WindowsPzProcessDetector> _log = log;

    /// <inheritdoc />
    public bool IsPzRunning()
    {
        foreach (var name in CandidateNames)
        {
            // Declared outside the try so the finally block can dispose every returned Process,
            // including on early returns.
            Process[]? processes = null;
            try
            {
                processes = Process.GetProcessesByName(name);
                // Java names can belong to any Java program, so they need the path check, and
                // without a Steam game directory the name is skipped.
                if (name == "java" || name == "javaw")
                {
                    if (processes.Length == 0) continue;
                    var gameDir = WindowsSteamPz.FindGameDirectory();
                    if (gameDir is null) continue;
                    if (processes.Any(process => HasGameExecutable(process, gameDir))) return true;
                    continue;
                }

                foreach (var p in processes)
                {
                    // HasExited can throw when the process cannot be queried, but since it was
                    // listed it still counts as running.
                    try { if (!p.HasExited) return true; }
                    catch { return true; /* we can see it; treat as alive */ }
                }
            }
            catch (Exception ex)
            {
                // Any enumeration failure ends the whole scan with false, and the remaining names
                // are not tried.
                _log.LogWarning(ex, "PZ process detection failed for {Name}; assuming not running.", name);
                return false;
            }
            finally
            {
                if (processes is not null)
                    foreach (var p in processes) p.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Returns <see langword="true"/> if <paramref name="pid"/> matches actual PZ processes.
    /// </summary>
    public static bool IsExpectedProcess(int pid)
    {
        // Zero and negative ids are rejected before Steam or the process table is touched.
        if (pid <= 0) return false;

        var gameDir = WindowsSteamPz.FindGameDirectory();
        if (gameDir is null) return false;

        try
        {
            using var process = Process.GetProcessById(pid);
            return HasGameExecutable(process, gameDir);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, for example
            // after it has exited.
            return false;
        }
    }

    private static bool HasGameExecutable(Process process, string directory)
    {
        try
        {
            if (process.HasExited)
                return false;

            // Reading MainModule can throw Win32Exception when the process's modules cannot be
            // read, or InvalidOperationException if it exits meanwhile, and both map to false
            // below.
            var path = process.MainModule?.FileName;
            if (path is null) return false;
            // For a game directory D, only D\ProjectZomboid64.exe, D\jre64\bin\java.exe and
            // D\jre64\bin\javaw.exe match, compared case-insensitively as Windows paths are.
            return string.Equals(path, Path.Combine(directory, "ProjectZomboid64.exe"), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, Path.Combine(directory, "jre64", "bin", "java.exe"), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, Path.Combine(directory, "jre64", "bin", "javaw.exe"), StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
