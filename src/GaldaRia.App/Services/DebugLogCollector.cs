using System.IO.Compression;
using GaldaRia.Platform;

namespace GaldaRia.App.Services;

/// <summary>One log file offered for the support bundle.</summary>
public sealed record DebugLogCandidate(
    string Source, string EntryName, string FullPath, long LengthBytes, DateTime LastWriteTime, bool DefaultSelected);

/// <summary>
/// Finds the launcher's logs and crash files and the game's logs, and zips a selection of them
/// into the Downloads folder.
/// </summary>
public sealed class DebugLogCollector : IDebugLogCollector
{
    public IReadOnlyList<DebugLogCandidate> EnumerateCandidates()
    {
        var zomboid = AppPaths.ZomboidDir;
        return Find("Launcher", "launcher", AppPaths.LogsDir, "*.log", SearchOption.TopDirectoryOnly)
            .Concat(Find("Project Zomboid", "zomboid", zomboid, "console*.txt", SearchOption.TopDirectoryOnly))
            .Concat(Find("Project Zomboid", "zomboid/Logs", Path.Combine(zomboid, "Logs"), "*.txt", SearchOption.AllDirectories))
            .ToArray();
    }

    private static IEnumerable<DebugLogCandidate> Find(
        string source, string prefix, string directory, string pattern, SearchOption depth)
    {
        if (!Directory.Exists(directory)) return [];
        var today = DateTime.Now.Date;
        return new DirectoryInfo(directory).EnumerateFiles(pattern, depth).Select(file => new DebugLogCandidate(
            source,
            $"{prefix}/{Path.GetRelativePath(directory, file.FullName).Replace('\\', '/')}",
            file.FullName,
            file.Length,
            file.LastWriteTime,
            // Files written today are the ones a support request usually needs.
            file.LastWriteTime.Date == today));
    }

    public async Task<string> CreateZipAsync(IEnumerable<DebugLogCandidate> selected, CancellationToken ct = default)
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        var zipPath = Path.Combine(downloads, $"GaldaRia-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        await using var zipFile = File.Create(zipPath);
        using var zip = new ZipArchive(zipFile, ZipArchiveMode.Create);
        foreach (var candidate in selected)
        {
            // The launcher keeps writing its current log, so it is read with sharing allowed.
            await using var source = new FileStream(candidate.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            await using var entry = zip.CreateEntry(candidate.EntryName).Open();
            await source.CopyToAsync(entry, ct).ConfigureAwait(false);
        }
        return zipPath;
    }
}
