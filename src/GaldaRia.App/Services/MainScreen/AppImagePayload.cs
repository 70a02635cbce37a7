using System.Security.Cryptography;
using GaldaRia.Platform;

namespace GaldaRia.App.Services.MainScreen;

internal static class AppImagePayload
{
    /// <summary>
    /// Copies a payload directory stranded in the AppImage's read-only mount out to disk,
    /// keyed by a hash of <paramref name="identityFile"/>
    /// so a normally-upgraded AppImage gets a fresh copy while an in-place swap (new content, same path)
    /// is spotted.
    /// </summary>
    public static string StageIfMounted(string source, string identityFile, CancellationToken ct)
    {
        // Outside an AppImage, or for a source not under its mount, the path is used as is.
        var appdir = Environment.GetEnvironmentVariable("APPDIR");
        if (string.IsNullOrEmpty(appdir)
            || !source.StartsWith(Path.TrimEndingDirectorySeparator(appdir) + "/", StringComparison.Ordinal))
        {
            return source;
        }

        // Throws if the identity file is missing; the hash names the cache folder, so changed
        // content gets a new folder.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(source, identityFile))));
        var cacheRoot = Path.Combine(AppPaths.DataDir, "java", "appimage", Path.GetFileName(source));
        var dest = Path.Combine(cacheRoot, hash);
        // An existing hash folder is taken as complete, because folders only appear there through
        // the rename below.
        if (Directory.Exists(dest))
        {
            return dest;
        }

        // Copying goes into a hidden unique folder so a cancelled or failed copy never leaves a
        // half-filled hash folder.
        var staging = Path.Combine(cacheRoot, "." + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();

                var target = Path.Combine(staging, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }

            try
            {
                Directory.Move(staging, dest);
            }
            catch (IOException) when (Directory.Exists(dest))
            {
                // Two first-runs raced; the winner's copy is identical.
            }

            return dest;
        }
        finally
        {
            // Removes the staging folder after a failure, cancellation or a lost race; after a
            // successful move it no longer exists.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }
}
