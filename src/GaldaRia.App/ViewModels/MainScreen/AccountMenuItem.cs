namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// One row in the account dropdown under the profile card. <see cref="Kind"/> tells the
/// menu how to react when a row is chosen.
/// </summary>
public sealed record AccountMenuItem(
    string Header,
    bool IsActive,
    bool IsEnabled,
    string Kind,
    string AccountId);
