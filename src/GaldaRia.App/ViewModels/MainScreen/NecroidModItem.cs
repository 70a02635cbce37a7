using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// Single row in the per-modpack mod list. Toggling fires the parent
/// panel's <see cref="Action"/> callback.
/// </summary>
public partial class NecroidModItem : ObservableObject
{
    /// <summary>
    /// Takes no arguments, so the parent must re-read the rows itself to learn which ones changed.
    /// </summary>
    private readonly Action _onToggled;

    public string BaseName { get; }

    public string Category { get; }

    public string Description { get; }

    public bool ClientOnly { get; }

    public IReadOnlyList<string> Dependencies { get; }

    public IReadOnlyList<string> IncompatibleWith { get; }

    public string AvailableVersion { get; }

    /// <summary>
    /// Installed version, or <c>null</c> when the mod isn't installed.
    /// </summary>
    public string? InstalledVersion { get; }

    /// <summary>Whether the mod is currently installed under the pack.</summary>
    public bool IsInstalled => this.InstalledVersion is not null;

    /// <summary>
    /// True when the installed version differs from the manifest's
    /// available version.
    /// </summary>
    public bool IsUpdateAvailable =>
        this.InstalledVersion is not null
        && !string.IsNullOrEmpty(this.AvailableVersion)
        && !string.Equals(this.InstalledVersion, this.AvailableVersion, StringComparison.Ordinal);

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// A null installedVersion marks the mod as not installed. An empty availableVersion means an
    /// update is never reported.
    /// </summary>
    public NecroidModItem(
        string baseName,
        string category,
        string description,
        bool clientOnly,
        IReadOnlyList<string> deps,
        IReadOnlyList<string> incompat,
        string availableVersion,
        string? installedVersion,
        bool isSelected,
        Action onToggled)
    {
        this.BaseName = baseName;
        this.Category = category;
        this.Description = description;
        this.ClientOnly = clientOnly;
        this.Dependencies = deps;
        this.IncompatibleWith = incompat;
        this.AvailableVersion = availableVersion;
        this.InstalledVersion = installedVersion;
        // The backing field is assigned on purpose, so that building a row does not notify the
        // parent panel.
        this._isSelected = isSelected;
        this._onToggled = onToggled;
    }

    /// <summary>
    /// This runs only when the value actually changes. The constructor sets the backing field
    /// directly, so the initial selection never fires the callback.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => this._onToggled();
}
