using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaRia.App.Services.Changelogs;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// One section in the changelog dialog — a release version + its bullet lines. Held as
/// an immutable record because the list is rebuilt wholesale on every set.
/// </summary>
public sealed record ChangelogSection(string DisplayVersion, IReadOnlyList<string> Lines);

/// <summary>
/// Backing model for the changelog dialog. Shows one stacked section per version. The
/// caller supplies the entries via <see cref="SetEntries"/>.
/// </summary>
public partial class WhatsNewViewModel : ViewModelBase
{
    /// <summary>The version sections to render.</summary>
    [ObservableProperty]
    private IReadOnlyList<ChangelogSection> _sections = Array.Empty<ChangelogSection>();

    /// <summary>Raised when the dialog wants to close (Close button).</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Replaces the rendered set.</summary>
    public void SetEntries(IReadOnlyList<ChangelogEntry> entries)
    {
        // ToArray materializes the sections so the bound list is a fixed snapshot and the caller's
        // list can change without affecting the dialog.
        Sections = entries
            .Select(e => new ChangelogSection(e.DisplayVersion, e.Lines))
            .ToArray();
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
