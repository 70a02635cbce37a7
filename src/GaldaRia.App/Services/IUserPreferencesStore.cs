namespace GaldaRia.App.Services;

/// <summary>The single owner of <see cref="UserPreferences"/>.</summary>
public interface IUserPreferencesStore
{
    /// <summary>The current prefs.</summary>
    UserPreferences Current { get; }

    /// <summary>Persist prefs.</summary>
    void Save();
}
