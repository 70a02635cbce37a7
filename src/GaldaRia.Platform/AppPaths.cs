namespace GaldaRia.Platform;

/// <summary>OS-specific paths used by the launcher.</summary>
public static class AppPaths
{
    /// <summary>Name of the application's data directory.</summary>
    public const string AppDirName = "GaldaRia";

    /// <summary>Returns and creates the launcher's data dir for the current OS.</summary>
    public static string DataDir
    {
        get
        {
            // Each branch only picks the base folder; the launcher folder name is appended below.
            string baseDir;
            if (OperatingSystem.IsWindows())
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            else if (OperatingSystem.IsMacOS())
                baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                       "Library", "Application Support");
            else
                baseDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

            var dir = Path.Combine(baseDir, AppDirName);
            // Every read of this property creates the folder if absent, so callers can write
            // straight into any derived path.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Path to the token file (<c>tokens.bin</c>).</summary>
    public static string TokensPath => Path.Combine(DataDir, "tokens.bin");

    /// <summary>Per-account token path: <c>tokens.{id}.bin</c>.</summary>
    public static string TokensPathFor(string accountId) =>
        Path.Combine(DataDir, $"tokens.{accountId}.bin");

    /// <summary>Path to the accounts index: <c>accounts.json</c>.</summary>
    public static string AccountsIndexPath => Path.Combine(DataDir, "accounts.json");

    /// <summary>Path to the encryption key file: <c>key.bin</c>.</summary>
    public static string KeyPath => Path.Combine(DataDir, "key.bin");

    /// <summary>The launcher-owned Necroid tools folder (<c>tools/necroid</c>).</summary>
    public static string NecroidDir => Path.Combine(DataDir, "tools", "necroid");

    /// <summary>Path to the logs directory.</summary>
    public static string LogsDir
    {
        get
        {
            // Like the data folder, the logs folder is created on each access.
            var path = Path.Combine(DataDir, "logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The PZ user data directory (<c>%USERPROFILE%/Zomboid</c>).
    /// </summary>
    public static string ZomboidDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");

    /// <summary>
    /// The HUD auto-join signal file.
    /// </summary>
    public static string AutoJoinFilePath => Path.Combine(ZomboidDir, "auto-join.txt");
}
