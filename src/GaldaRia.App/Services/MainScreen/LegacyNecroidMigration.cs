/*
 * Removes class files that an older tool wrote into the game directory, touching only files whose
 * SHA-256 still matches the hash recorded as written. HasWork reports whether any of the four
 * leftovers exists. RemoveFromBuild42 reads the tool's manifest, checks every entry and builds the
 * full delete list before deleting anything, then renames the workspace to a retired name. Finish
 * deletes that retired folder, the tools cache and the auto-join file. Finish never looks at the
 * original "necroid" folder, so it is meant to run after RemoveFromBuild42. Every folder deletion
 * and every manifest path first passes RequireOrdinaryPath, which keeps it below its root and free
 * of reparse points.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GaldaRia.App.Services.MainScreen;

/// <summary>
/// One-time removal of the retired Necroid Build 42 workspace. Ownership is proven by its hashes,
/// and every path is revalidated below the selected Steam game directory.
/// </summary>
internal static class LegacyNecroidMigration
{
    /// <summary>
    /// The workspace is moved to this name once its files are gone. HasWork and Finish both check
    /// for it, so an interrupted run is picked up again.
    /// </summary>
    private const string RetiredWorkspace = "necroid.wasteland-removing";

    public static bool HasWork(string gameDirectory, string toolsCache, string autoJoinFile)
        => Directory.Exists(Path.Combine(gameDirectory, "necroid"))
           || Directory.Exists(Path.Combine(gameDirectory, RetiredWorkspace))
           || Directory.Exists(toolsCache) || File.Exists(autoJoinFile);

    /// <summary>
    /// Returns the number of class files deleted, which is 0 when no workspace exists. Validation
    /// errors throw before any file is deleted. If a delete fails midway, the workspace keeps its
    /// name, and a rerun skips the files that are already gone.
    /// </summary>
    public static int RemoveFromBuild42(string gameDirectory, CancellationToken ct)
    {
        string workspace = Path.Combine(gameDirectory, "necroid");
        string retired = Path.Combine(gameDirectory, RetiredWorkspace);
        int removed = 0;
        if (Directory.Exists(workspace))
        {
            foreach (string file in ReadOwnedFiles(gameDirectory, workspace, ct))
            {
                ct.ThrowIfCancellationRequested();
                File.Delete(file);
                removed++;
            }
            // An old retired folder is cleared first so Directory.Move does not fail on an
            // existing destination.
            DeleteDirectory(retired);
            Directory.Move(workspace, retired);
        }
        return removed;
    }

    /// <summary>
    /// DeleteDirectory skips folders that are missing, and File.Delete does not throw for a file
    /// that does not exist, so repeated calls are harmless.
    /// </summary>
    public static void Finish(string gameDirectory, string toolsCache, string autoJoinFile)
    {
        DeleteDirectory(Path.Combine(gameDirectory, RetiredWorkspace));
        DeleteDirectory(toolsCache);
        File.Delete(autoJoinFile);
    }

    /// <summary>
    /// Prefers install-manifest.json (schemaVersion 1, destination "client", array "files") over
    /// state-client.json (version 1 or 2, array "installed"). With neither file present, nothing is
    /// owned. A missing required property makes GetProperty throw.
    /// </summary>
    private static List<string> ReadOwnedFiles(string gameDirectory, string workspace, CancellationToken ct)
    {
        RequireOrdinaryPath(workspace, gameDirectory);
        string manifest = Path.Combine(workspace, "install-manifest.json");
        bool hasSplitManifest = File.Exists(manifest);
        if (!hasSplitManifest)
            manifest = Path.Combine(workspace, "state-client.json");
        if (!File.Exists(manifest))
            return new List<string>();

        RequireOrdinaryPath(manifest, gameDirectory);
        using var stream = File.OpenRead(manifest);
        using var document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        if (hasSplitManifest)
        {
            if (root.GetProperty("schemaVersion").GetInt32() != 1
                || root.GetProperty("destination").GetString() != "client")
                throw new InvalidDataException("This Necroid manifest is not a supported client manifest.");
        }
        else if (root.GetProperty("version").GetInt32() is not (1 or 2))
        {
            throw new InvalidDataException("This Necroid client state format is not supported.");
        }

        // The case-insensitive set drops entries that differ only in letter case.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonElement list = root.GetProperty(hasSplitManifest ? "files" : "installed");
        foreach (JsonElement entry in list.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            string rel = entry.GetProperty("rel").GetString() ?? "";
            string[] parts = rel.Split('/');
            // Each rel needs at least one folder and a .class name. For example,
            // "zombie/Foo.class" passes, while "Foo.class" (only one part), "a//b.class" (empty
            // part) and "a./b.class" (trailing dot) throw, as do backslashes, colons and invalid
            // file-name characters.
            if (parts.Length < 2 || !rel.EndsWith(".class", StringComparison.OrdinalIgnoreCase)
                || parts.Any(part => part.Length == 0 || part.EndsWith('.') || part.EndsWith(' ')
                    || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Contains('\\') || part.Contains(':')))
                throw new InvalidDataException("A Necroid manifest entry has an invalid class path.");

            // The combined path is normalized and then checked again against the game directory.
            string path = Path.GetFullPath(Path.Combine(gameDirectory, rel));
            RequireOrdinaryPath(path, gameDirectory);
            // Files that are already gone are skipped, which lets a rerun after a partial delete
            // continue.
            if (!File.Exists(path))
                continue;

            using var fileStream = File.OpenRead(path);
            string current = Convert.ToHexString(SHA256.HashData(fileStream));
            // originalSha256 is optional. When it is absent, only the written hash can match, and
            // any other content throws.
            string? original = entry.TryGetProperty("originalSha256", out JsonElement value) ? value.GetString() : null;
            // A file matching the written hash counts as owned; one matching the original hash is
            // already the game's own class again and stays; any third content stops the whole
            // migration.
            if (current.Equals(original, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!current.Equals(entry.GetProperty("writtenSha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"A Necroid-managed class has changed: {rel}. Restore the clean Build 42 files before retrying.");
            files.Add(path);
        }
        return files.ToList();
    }

    /// <summary>
    /// Throws when the path relative to root leaves it (a rooted result, "..", or a "..\" prefix).
    /// It also throws when any existing component, checked from root downward, is a reparse point
    /// such as a symlink or junction. Components that don't exist are passed over, and root itself
    /// is not checked.
    /// </summary>
    private static void RequireOrdinaryPath(string path, string root)
    {
        string relative = Path.GetRelativePath(root, path);
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("A Necroid manifest path is outside the Steam game folder.");

        string cursor = root;
        foreach (string part in relative.Split(Path.DirectorySeparatorChar))
        {
            cursor = Path.Combine(cursor, part);
            if (Path.Exists(cursor) && File.GetAttributes(cursor).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("A Necroid path points outside the normal install layout.");
        }
    }

    private static void DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;
        // The parent serves as root, so only the folder itself is checked. A linked folder throws
        // instead of being deleted recursively.
        RequireOrdinaryPath(path, Path.GetDirectoryName(path)!);
        Directory.Delete(path, true);
    }
}
