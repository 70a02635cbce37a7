using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GaldaRia.Platform;

namespace GaldaRia.App.Services;

/// <summary>
/// Loads <c>preferences.json</c> from the data folder once and writes it back on every save.
/// </summary>
public sealed class UserPreferencesStore : IUserPreferencesStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ILogger<UserPreferencesStore> _log;
    private readonly object _gate = new();

    public UserPreferencesStore(ILogger<UserPreferencesStore> log)
    {
        _log = log;
        Current = Load();
    }

    public UserPreferences Current { get; }

    private static string FilePath => Path.Combine(AppPaths.DataDir, "preferences.json");

    private UserPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch (Exception ex)
        {
            // A corrupt file falls back to defaults; the next save replaces it.
            _log.LogWarning(ex, "Failed to load preferences; using defaults.");
        }
        return new();
    }

    public void Save()
    {
        lock (_gate)
        {
            try
            {
                // Written beside the target and moved over it, so a crash never leaves half a file.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to save preferences.");
            }
        }
    }
}
