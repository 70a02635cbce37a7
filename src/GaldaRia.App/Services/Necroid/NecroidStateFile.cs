/*
 * Reads the install manifest under a given root and reports which mods are installed, either as a
 * set of ids or as an id-to-version map. Both readers walk the same "stack" array, take each
 * object's "dirname" and normalise it through StripSuffix. Both return null when the file is
 * missing or cannot be opened or parsed. Entries that are not objects, or that lack non-empty
 * string fields, are skipped.
 */
using System.Text.Json;

namespace GaldaRia.App.Services.Necroid;

internal static class NecroidStateFile
{
    // Reads necroid/install-manifest.json at the PZ install root and returns the set
    // of installed mod ids (manifest stack-entry `dirname` minus its numeric suffix).
    public static IReadOnlySet<string>? TryReadInstalledMods(string pzInstallDir)
    {
        var path = Path.Combine(pzInstallDir, "necroid", "install-manifest.json");
        // A missing manifest gives null, which callers can tell apart from an empty set when the
        // manifest has no usable entries.
        if (!File.Exists(path))
            return null;

        try
        {
            using var fs = File.OpenRead(path);
            using var doc = JsonDocument.Parse(fs);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (doc.RootElement.TryGetProperty("stack", out var stack)
                && stack.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in stack.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                        continue;
                    if (entry.TryGetProperty("dirname", out var dirnameProp)
                        && dirnameProp.ValueKind == JsonValueKind.String)
                    {
                        var dirname = dirnameProp.GetString();
                        if (!string.IsNullOrEmpty(dirname))
                            ids.Add(StripSuffix(dirname));
                    }
                }
            }
            // Suffix stripping can merge "mod-1" and "mod-2" into a single "mod" entry, because
            // the set drops duplicates.
            return ids;
        }
        catch
        {
            // Any I/O or JSON parse failure is reported the same way as a missing file.
            return null;
        }
    }

    // Same manifest read as TryReadInstalledMods, but carries each stack entry's
    // manifest "version" alongside its (suffix-stripped) dirname: dirname -> version.
    // A missing/absent "version" simply leaves that entry out of the dictionary.
    public static IReadOnlyDictionary<string, string>? TryReadInstalledModVersions(string pzInstallDir)
    {
        var path = Path.Combine(pzInstallDir, "necroid", "install-manifest.json");
        if (!File.Exists(path))
            return null;

        try
        {
            using var fs = File.OpenRead(path);
            using var doc = JsonDocument.Parse(fs);
            var versions = new Dictionary<string, string>(StringComparer.Ordinal);
            if (doc.RootElement.TryGetProperty("stack", out var stack)
                && stack.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in stack.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object)
                        continue;
                    if (entry.TryGetProperty("dirname", out var dirnameProp)
                        && dirnameProp.ValueKind == JsonValueKind.String
                        && entry.TryGetProperty("version", out var versionProp)
                        && versionProp.ValueKind == JsonValueKind.String)
                    {
                        var dirname = dirnameProp.GetString();
                        var version = versionProp.GetString();
                        if (!string.IsNullOrEmpty(dirname) && !string.IsNullOrEmpty(version))
                            versions[StripSuffix(dirname)] = version;
                    }
                }
            }
            return versions;
        }
        catch
        {
            return null;
        }
    }

    // Drops a trailing "-NNN" (digits only) so the bare id still matches the
    // "-NNN"-suffixed install.
    public static string StripSuffix(string modId)
    {
        var idx = modId.LastIndexOf('-');
        // When idx <= 0 there is either no dash or only a leading one, so "-5" stays "-5".
        if (idx <= 0)
            return modId;

        for (var i = idx + 1; i < modId.Length; i++)
        {
            if (!char.IsDigit(modId[i]))
                return modId;
        }
        // Worked cases: "mod-123" becomes "mod"; "mod-1a" is unchanged because of the non-digit;
        // "mod-" becomes "mod" because the loop has no characters to check.
        return modId.Substring(0, idx);
    }
}
