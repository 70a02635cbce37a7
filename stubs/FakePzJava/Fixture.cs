// Stand-in for a Steam install of Project Zomboid (its Java runtime being this program, with the
// launcher-join agent) and the launcher's Java bundle, used for tests and tries; a plain stand-in,
// not a rebuild of the game. LayOut builds the tree LinuxSteamPz finds and PzJoinRuntime accepts.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GaldaRia.Stubs.FakePzJava;

public static class Fixture
{
    // The bundle's client modules: the join bridge, the default-on zoom mod, Project Pal, one more.
    static readonly (string Id, string Name, string Description)[] Modules =
    [
        ("wl-launcher-join", "Launcher Join", "Lets the launcher join servers."),
        ("wl-zoom-levels", "Zoom Levels", "Extra zoom levels."),
        ("project-pal", "Project Pal", "Companion page in the browser."),
        ("wl-map-marks", "Map Marks", "Shared map markers."),
    ];

    /// Lays out <dataHome>/Steam (appmanifest + game folder with this program as jre64/bin/java)
    /// and <bundleDir> (catalog, agent jar, mod jars); returns the game folder.
    public static string LayOut(string dataHome, string bundleDir)
    {
        var apps = Path.Combine(Path.GetFullPath(dataHome), "Steam", "steamapps");
        var game = Path.Combine(apps, "common", "ProjectZomboid");
        var bin = Directory.CreateDirectory(Path.Combine(game, "jre64", "bin")).FullName;
        File.WriteAllText(Path.Combine(apps, "appmanifest_108600.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"108600\"\n\t\"installdir\"\t\t\"ProjectZomboid\"\n}\n");
        var gameJar = Zip(Path.Combine(game, "projectzomboid.jar"), "META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n");
        File.WriteAllText(Path.Combine(game, "ProjectZomboid64.json"), """
            {"mainClass":"zombie/gameStates/MainScreenState","classpath":["projectzomboid.jar","."],"vmArgs":["-Djava.awt.headless=true","-Xmx3072m","-XX:+UseZGC"]}
            """);
        File.WriteAllText(Path.Combine(game, "jre64", "release"), "JAVA_VERSION=\"25.0.3\"\n");
        // Only this program's own files (java, java.dll, java.*.json, java.pdb): a test's output
        // folder holds much more. Unchanged files are kept, so a game running from them stays
        // detectable (a replaced exe shows as "java (deleted)"); changed ones are replaced by
        // delete + copy, which works even while the old one runs.
        foreach (var file in Directory.GetFiles(BuildOutput()))
        {
            var name = Path.GetFileName(file);
            var target = Path.Combine(bin, name);
            if (name != "java" && !name.StartsWith("java.")
                || File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(file)))
                continue;
            File.Delete(target);
            File.Copy(file, target);
        }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(bin, "java"), (UnixFileMode)0b111_101_101);

        var bundle = Path.GetFullPath(bundleDir);
        var mods = Directory.CreateDirectory(Path.Combine(bundle, "mods")).FullName;
        var agent = Path.Combine(bundle, "wasteland-runtime.jar");
        File.WriteAllText(agent, "stand-in wasteland runtime\n");
        foreach (var (id, name, description) in Modules)
            Zip(Path.Combine(mods, id + ".jar"), "META-INF/wasteland/module.json", JsonSerializer.Serialize(new
            {
                id, version = "1.0.0", side = "client", displayName = name, description, requiredDependencies = new { },
            }));
        File.WriteAllText(Path.Combine(bundle, "module-catalog.json"), JsonSerializer.Serialize(new
        {
            artifactMode = "production",
            pz = new { version = "42.x-test", projectZomboidSha256 = Sha256(gameJar) },
            runtime = new { sha256 = Sha256(agent) },
            modules = Modules.Select(m => new { id = m.Id, side = "client", version = "1.0.0", filename = m.Id + ".jar" }),
        }, new JsonSerializerOptions { WriteIndented = true }));
        return game;
    }

    // The folder with the apphost `java`: beside the loaded java.dll when it is there (dotnet run,
    // some test outputs), else the newest stubs/FakePzJava/bin/*/net10.0 above the running program.
    static string BuildOutput()
    {
        static bool Built(string? dir) => dir is not null
            && new[] { "java", "java.dll", "java.runtimeconfig.json" }.All(f => File.Exists(Path.Combine(dir, f)));
        var here = Path.GetDirectoryName(typeof(Fixture).Assembly.Location);
        if (Built(here)) return here!;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (!File.Exists(Path.Combine(dir.FullName, "GaldaRia.sln"))) continue;
            var binDir = Path.Combine(dir.FullName, "stubs", "FakePzJava", "bin");
            var newest = (Directory.Exists(binDir) ? Directory.GetDirectories(binDir) : [])
                .Select(config => Path.Combine(config, "net10.0")).Where(Built)
                .MaxBy(output => File.GetLastWriteTimeUtc(Path.Combine(output, "java.dll")));
            if (newest is not null) return newest;
            break;
        }
        throw new InvalidOperationException(
            "FakePzJava is not built: run `dotnet build stubs/FakePzJava` in the GaldaRia checkout first.");
    }

    static string Zip(string path, string entry, string content)
    {
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry(entry).Open())
            stream.Write(Encoding.UTF8.GetBytes(content));
        return path;
    }

    static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
