/*
 * Loads the client Java mods that the bundle catalog lists, lets the user change which are
 * enabled, and stores that choice in activation.toml. Load checks each client-side module
 * archive's embedded metadata against its catalog entry. It removes the join module and everything
 * it depends on from the choices, then reads the enabled IDs from the settings file. It keeps the
 * raw file text in Selection.Source. Save and SaveActivation compare that text with the file on
 * disk before writing, so changes made since the load are not overwritten. Writes go to a
 * temporary file that is then moved into place.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Tomlyn;
using Tomlyn.Model;
using GaldaRia.Core;
using GaldaRia.Platform;

namespace GaldaRia.App.Services.MainScreen;

/// Reads and changes the client Java mod selection stored in activation.toml. Modules the launcher
/// needs for joining a server are not offered for selection.
public sealed class ClientJavaMods(
    IOptions<LauncherOptions> options, IPzProcessDetector game, string? settingsDirectory = null)
{
    /// <summary>
    /// IDs are lowercase letter or digit runs joined by single hyphens: "wl-zoom-levels" matches,
    /// but "WL_zoom", "a--b" and "-a" do not.
    /// </summary>
    private static readonly Regex ModuleId = new("^[a-z0-9]+(?:-[a-z0-9]+)*$");
    private const string EmptyActivation = "schemaVersion = 1\nenabled = []\n";
    private const string DefaultModuleId = "wl-zoom-levels";
    private readonly IOptions<LauncherOptions> options = options;
    private readonly IPzProcessDetector game = game;
    private readonly string? settingsDirectory = settingsDirectory;

    internal static string ConfigDirectory => Path.Combine(AppPaths.DataDir, "java", "client");
    /// <summary>
    /// The constructor override wins; otherwise Load and Save use the per-user data directory.
    /// </summary>
    private string SettingsDirectory => settingsDirectory ?? ConfigDirectory;

    internal static string BundleDirectory(LauncherOptions options) =>
        Path.GetFullPath(options.JavaBundleDirectory
            ?? Path.Combine(AppContext.BaseDirectory, "JavaBundle"));

    internal Selection Load()
    {
        var bundle = BundleDirectory(options.Value);
        var catalogPath = Path.Combine(bundle, "module-catalog.json");
        if (!File.Exists(catalogPath))
            throw new InvalidOperationException("This launcher build does not include a Java mod bundle.");
        using var catalog = JsonDocument.Parse(File.ReadAllText(catalogPath));
        if (catalog.RootElement.GetProperty("artifactMode").GetString() != "production")
            throw new InvalidDataException("The Java mod bundle is not a production client bundle.");
        // Only modules whose side is "client" or "both" are kept. ToDictionary throws if two
        // catalog entries share an ID.
        var modules = catalog.RootElement.GetProperty("modules").EnumerateArray()
            .Where(item => item.GetProperty("side").GetString() is "client" or "both")
            .Select(item => ReadModule(bundle, item))
            .ToDictionary(module => module.Id, StringComparer.Ordinal);
        var infrastructure = new HashSet<string>(StringComparer.Ordinal);
        // Walks the dependency graph from the join module and collects every module it reaches.
        // The Add check stops at IDs already visited, so shared dependencies and cycles end the
        // walk, and any missing dependency fails the whole load.
        void requireInfrastructure(string id)
        {
            if (!infrastructure.Add(id)) return;
            if (!modules.TryGetValue(id, out var module))
                throw new InvalidDataException($"The Java bundle is missing {id}, which is required for one-click join.");
            foreach (var dependency in module.Dependencies) requireInfrastructure(dependency);
        }
        requireInfrastructure("wl-launcher-join");
        var source = ReadActivation(SettingsDirectory);
        // Selectable modules are the client modules outside that set, sorted by display name
        // without regard to case.
        var selectableModules = modules.Values.Where(module => !infrastructure.Contains(module.Id))
            .OrderBy(module => module.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // With no activation file, the default enables wl-zoom-levels only if it is selectable;
        // nothing is written here.
        var enabled = ReadEnabled(source ?? InitialActivation(selectableModules.Select(module => module.Id)));
        // Unavailable holds enabled IDs that no catalog client module has. Enabled join modules
        // count as known, so they are neither offered nor listed here.
        return new Selection(selectableModules, enabled,
            [.. enabled.Where(id => !modules.ContainsKey(id)).Order(StringComparer.Ordinal)], source);
    }

    private static Module ReadModule(string bundle, JsonElement item)
    {
        var filename = item.GetProperty("filename").GetString();
        // A bare name with no directory parts keeps the archive path inside the mods folder.
        if (string.IsNullOrEmpty(filename) || Path.GetFileName(filename) != filename)
            throw new InvalidDataException("The bundle has an invalid Java module filename.");
        using var archive = System.IO.Compression.ZipFile.OpenRead(Path.Combine(bundle, "mods", filename));
        var entry = archive.GetEntry("META-INF/wasteland/module.json")
            ?? throw new InvalidDataException($"Module metadata is missing in {filename}.");
        using var stream = entry.Open();
        using var metadata = JsonDocument.Parse(stream);
        var root = metadata.RootElement;
        var id = root.GetProperty("id").GetString();
        var version = root.GetProperty("version").GetString();
        // The archive's own id, version and side must equal the catalog entry's, and the id must
        // match ModuleId.
        if (id is null || !ModuleId.IsMatch(id) || id != item.GetProperty("id").GetString()
            || version is null || version != item.GetProperty("version").GetString()
            || root.GetProperty("side").GetString() != item.GetProperty("side").GetString())
            throw new InvalidDataException($"Module metadata does not match the catalog for {filename}.");
        return new Module(
            id,
            root.GetProperty("displayName").GetString() ?? id,
            root.GetProperty("description").GetString() ?? "",
            [.. root.GetProperty("requiredDependencies").EnumerateObject().Select(dependency => dependency.Name)]);
    }

    internal string Save(Selection selection, IEnumerable<string> selected) =>
        game.IsPzRunning()
            ? throw new InvalidOperationException("Close Project Zomboid before saving Java mods in the launcher.")
            : SaveActivation(SettingsDirectory, selection.Source, selected);

    internal static void SeedActivation(string directory, IEnumerable<string> availableModules)
    {
        var path = Path.Combine(directory, "activation.toml");
        var available = availableModules.ToHashSet(StringComparer.Ordinal);
        var source = ReadActivation(directory);
        if (source is null)
            try { WriteActivation(path, InitialActivation(available), overwrite: false); }
            catch (IOException) when (File.Exists(path)) { }
        source ??= ReadActivation(directory);
        var enabled = ReadEnabled(source);
        // Drops unavailable IDs and rewrites the file. For example, enabled [a, b] with only a
        // available becomes [a].
        if (enabled.Any(id => !available.Contains(id)))
            SaveActivation(directory, source, enabled.Where(available.Contains));
    }

    private static string InitialActivation(IEnumerable<string> availableModules) =>
        availableModules.Contains(DefaultModuleId, StringComparer.Ordinal)
            ? "schemaVersion = 1\nenabled = [\"wl-zoom-levels\"]\n"
            : EmptyActivation;

    internal static string SaveActivation(string directory, string? original, IEnumerable<string> selected)
    {
        var path = Path.Combine(directory, "activation.toml");
        // The file is written only if its current text equals the text read earlier; null on both
        // sides means the file is still absent.
        if (ReadActivation(directory) != original)
            throw new InvalidOperationException("Java mod selection changed on disk. Reload it before saving.");
        // Parsing the original keeps its other keys; only "enabled" is replaced.
        var model = ParseActivation(original);
        var ids = new TomlArray();
        // Duplicates are dropped, and the first occurrence keeps its place.
        foreach (var id in selected.Distinct(StringComparer.Ordinal))
        {
            if (!ModuleId.IsMatch(id))
                throw new InvalidDataException("The selection contains an invalid Java module ID.");
            ids.Add(id);
        }
        model["enabled"] = ids;
        var content = Toml.FromModel(model);
        // When no file existed, overwrite is false, so a file created in the meantime makes the
        // move throw instead of being replaced.
        WriteActivation(path, content, overwrite: original is not null);
        return content;
    }

    private static string? ReadActivation(string directory)
    {
        try { return File.ReadAllText(Path.Combine(directory, "activation.toml")); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static TomlTable ParseActivation(string? source)
    {
        // A null source parses as the empty activation. Tomlyn gives integers as long, so
        // schemaVersion must be the integer 1, not 1.0 or "1".
        if (!Toml.TryToModel<TomlTable>(source ?? EmptyActivation, out var model, out _)
            || !model.TryGetValue("schemaVersion", out var schema) || schema is not (long and 1)
            || !model.TryGetValue("enabled", out var enabled) || enabled is not TomlArray)
            throw new InvalidDataException(
                "The Java selection file is invalid. Repair it in Project Zomboid's Java Mods settings, then reload.");
        return model;
    }

    internal static HashSet<string> ReadEnabled(string? source) => ReadEnabled(ParseActivation(source));

    private static HashSet<string> ReadEnabled(TomlTable model)
    {
        // The cast holds because ParseActivation already confirmed that "enabled" is a TomlArray.
        IEnumerable<object> ids = (TomlArray)model["enabled"];
        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            // Rejects non-string entries, IDs that fail ModuleId and repeated IDs.
            if (id is not string value || !ModuleId.IsMatch(value) || !values.Add(value))
                throw new InvalidDataException("The Java selection file contains invalid or duplicate module IDs.");
        }
        return values;
    }

    private static void WriteActivation(string path, string content, bool overwrite)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unique suffix keeps concurrent writers from sharing a temporary file. Because the
        // file sits beside the target, the move replaces the file in a single step instead of
        // leaving partial content.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        // The finally block deletes the temporary file if the write or the move failed; after a
        // successful move it no longer exists and the delete does nothing.
        try
        {
            File.WriteAllText(temporary, content);
            File.Move(temporary, path, overwrite);
        }
        finally { File.Delete(temporary); }
    }

    internal record Module(string Id, string DisplayName, string Description, string[] Dependencies);
    /// <summary>
    /// Source is the activation text as read by Load, or null if the file was absent; Save needs it
    /// for the change check.
    /// </summary>
    internal record Selection(Module[] Modules, HashSet<string> Enabled, string[] Unavailable, string? Source);
}
