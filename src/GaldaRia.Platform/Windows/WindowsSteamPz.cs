/*
 * Finds the Steam install from registry values or a default folder. It then reads Steam's
 * libraryfolders.vdf to collect more library roots and returns the first whose
 * steamapps\common\ProjectZomboid folder holds projectzomboid.jar. When nothing is found, the
 * lookups return null.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GaldaRia.Platform.Windows;

/// <summary>Locates a local Steam install and the Project Zomboid game directory.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsSteamPz
{
    /// <summary>
    /// Captures the quoted value that follows a "path" key, e.g. "path"  "D:\\SteamLib" captures
    /// D:\\SteamLib with its backslashes still escaped.
    /// </summary>
    private static readonly Regex VdfPathRegex = new("\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"", RegexOptions.Compiled);

    /// <summary>First installed Project Zomboid dir containing projectzomboid.jar.</summary>
    public static string? FindGameDirectory()
    {
        var steam = FindSteamDirectory();
        if (steam is null) return null;

        // The main Steam directory is always searched first, and the case-insensitive check below
        // drops VDF entries that repeat it.
        var libraries = new List<string> { steam };
        // Only the first existing file is used, checking the steamapps location before the config
        // one.
        var vdf = new[]
        {
            Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            Path.Combine(steam, "config", "libraryfolders.vdf"),
        }.FirstOrDefault(File.Exists);
        if (vdf is not null)
        {
            try
            {
                var contents = File.ReadAllText(vdf);
                foreach (Match m in VdfPathRegex.Matches(contents))
                {
                    // Doubled backslashes are collapsed and a trailing one is trimmed, so
                    // D:\\SteamLib becomes D:\SteamLib and compares correctly against entries
                    // already listed.
                    var p = m.Groups[1].Value.Replace("\\\\", "\\").TrimEnd('\\');
                    if (Directory.Exists(p) && !libraries.Contains(p, StringComparer.OrdinalIgnoreCase))
                        libraries.Add(p);
                }
            }
            catch (IOException) { /* keep defaults */ }
            catch (UnauthorizedAccessException) { /* keep defaults */ }
        }

        foreach (var lib in libraries)
        {
            var candidate = Path.Combine(lib, "steamapps", "common", "ProjectZomboid");
            // A candidate folder without the jar is skipped, and the next library is checked.
            if (File.Exists(Path.Combine(candidate, "projectzomboid.jar")))
                return candidate;
        }
        return null;
    }

    /// <summary>Path of the local Steam install, or <see langword="null"/>.</summary>
    public static string? FindSteamDirectory()
    {
        // Values are tried in order with HKCU first. Forward slashes become backslashes and a
        // trailing one is trimmed before the folder must exist.
        foreach (var value in new[]
        {
            ReadReg(Registry.CurrentUser,  @"SOFTWARE\Valve\Steam", "SteamPath"),
            ReadReg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            ReadReg(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
        })
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            var normalized = value.Replace('/', '\\').TrimEnd('\\');
            if (Directory.Exists(normalized)) return normalized;
        }
        var defaults = @"C:\Program Files (x86)\Steam";
        return Directory.Exists(defaults) ? defaults : null;
    }

    private static string? ReadReg(RegistryKey root, string subKey, string name)
    {
        // A missing key or a non-string value yields null, and any registry error is also mapped
        // to null so the next candidate is tried.
        try { using var key = root.OpenSubKey(subKey); return key?.GetValue(name) as string; }
        catch { return null; }
    }
}
