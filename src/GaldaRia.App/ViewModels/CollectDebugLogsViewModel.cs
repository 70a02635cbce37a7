/*
 * Runs a dialog that gathers log files into a zip bundle. LoadCandidates asks the collector for
 * candidate files and groups them by source; the user toggles entries, CollectAsync zips the
 * selected ones, and Reveal or CopyAsync then act on the resulting ZipPath. Phase moves from
 * Collecting to Done or Failed, and its four Is* flags are recomputed from it. LoadCandidates must
 * run before the selection commands have anything to act on, and Reveal and CopyAsync return
 * without acting until a successful collect has set ZipPath.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaRia.App.Services;

namespace GaldaRia.App.ViewModels;

public partial class DebugLogEntryViewModel(DebugLogCandidate c) : ObservableObject
{
    public DebugLogCandidate Candidate { get; } = c;

    public string DisplayPath => Candidate.EntryName;

    public string DisplayMeta =>
        $"{FormatSize(Candidate.LengthBytes)} • {Candidate.LastWriteTime:yyyy-MM-dd HH:mm}";

    /// <summary>
    /// Picks the largest fitting unit: 1023 gives "1023 B", 1536 gives "1.5 KB", and 3145728 gives
    /// "3 MB" because the optional decimals are dropped.
    /// </summary>
    private static string FormatSize(long b) =>
        b < 1024 ? $"{b} B" : b < 1024 * 1024 ? $"{b / 1024.0:0.#} KB" : $"{b / (1024.0 * 1024.0):0.##} MB";

    /// <summary>
    /// The starting check state comes from the candidate, which the status text describes as files
    /// modified today.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = c.DefaultSelected;
}

public class DebugLogGroupViewModel(string title, IEnumerable<DebugLogEntryViewModel> items) : ObservableObject
{
    public string Title { get; } = title;
    public ObservableCollection<DebugLogEntryViewModel> Items { get; } = new(items);
}

public partial class CollectDebugLogsViewModel(IDebugLogCollector collector, IShellService shell, ILogger<CollectDebugLogsViewModel> log) : ViewModelBase
{
    [ObservableProperty]
    private CollectDebugLogsPhase _phase;

    [ObservableProperty]
    private string? _zipPath;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasCandidates;

    public ObservableCollection<DebugLogGroupViewModel> Groups { get; } = new();

    public bool IsSelecting => Phase == CollectDebugLogsPhase.Selecting;
    public bool IsCollecting => Phase == CollectDebugLogsPhase.Collecting;
    public bool IsDone => Phase == CollectDebugLogsPhase.Done;
    public bool IsFailed => Phase == CollectDebugLogsPhase.Failed;

    public event EventHandler? CloseRequested;

    public void LoadCandidates()
    {
        // Clearing first means reloading replaces the groups rather than appending duplicates.
        Groups.Clear();
        // Groups are ordered by source name, and each group's files are listed newest first.
        foreach (var g in collector.EnumerateCandidates().GroupBy(c => c.Source).OrderBy(g => g.Key))
        {
            var items = g.OrderByDescending(c => c.LastWriteTime)
                .Select(c => new DebugLogEntryViewModel(c));
            Groups.Add(new DebugLogGroupViewModel(g.Key, items));
        }

        HasCandidates = Groups.Sum(g => g.Items.Count) > 0;
        StatusMessage = HasCandidates
            ? "Files modified today are selected by default."
            : "No log files found.";
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var g in Groups)
            foreach (var i in g.Items)
                i.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var g in Groups)
            foreach (var i in g.Items)
                i.IsSelected = false;
    }

    [RelayCommand]
    private async Task CollectAsync()
    {
        var selected = Groups.SelectMany(g => g.Items)
            .Where(i => i.IsSelected)
            .Select(i => i.Candidate)
            .ToList();

        // An empty selection only sets an error; Phase stays unchanged, so the dialog remains
        // usable.
        if (selected.Count == 0)
        {
            ErrorMessage = "Select at least one file.";
            return;
        }

        ErrorMessage = null;
        Phase = CollectDebugLogsPhase.Collecting;
        StatusMessage = $"Zipping {selected.Count} file(s)…";

        try
        {
            // Resuming on the captured context means the property changes after the await are
            // raised on the same context that started the command.
            ZipPath = await collector.CreateZipAsync(selected).ConfigureAwait(true);
            Phase = CollectDebugLogsPhase.Done;
            StatusMessage = "Bundle created.";
        }
        catch (Exception ex)
        {
            // Any failure moves to Failed with the exception text, and ZipPath keeps its previous
            // value.
            log.LogWarning(ex, "Debug log zip failed.");
            ErrorMessage = ex.Message;
            Phase = CollectDebugLogsPhase.Failed;
        }
    }

    [RelayCommand]
    private void Reveal()
    {
        if (string.IsNullOrEmpty(ZipPath))
            return;
        // A false result from the shell service is reported as an error instead of failing
        // silently.
        if (!shell.RevealInFileManager(ZipPath))
            ErrorMessage = "Could not open the file manager.";
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        if (string.IsNullOrEmpty(ZipPath))
            return;

        try
        {
            var topLevel = GetTopLevel();
            var clipboard = topLevel?.Clipboard;
            if (topLevel == null || clipboard == null)
            {
                ErrorMessage = "Clipboard not available.";
                return;
            }

            // Building a Uri from a relative path throws, which the catch below turns into an
            // error message.
            var uri = new Uri(ZipPath);
            var file = await topLevel.StorageProvider.TryGetFileFromPathAsync(uri).ConfigureAwait(true);

            // When the storage provider resolves the path, the zip itself is placed on the
            // clipboard; otherwise only its path text is copied.
            if (file != null)
            {
                var transfer = new Avalonia.Input.DataTransfer();
                transfer.Add(Avalonia.Input.DataTransferItem.CreateFile(file));
                await clipboard.SetDataAsync(transfer).ConfigureAwait(true);
                StatusMessage = "Copied — paste into Discord, mail, or Explorer.";
                return;
            }

            await clipboard.SetTextAsync(ZipPath).ConfigureAwait(true);
            StatusMessage = "File path copied to clipboard.";
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Clipboard copy failed.");
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // The dialog does not close itself; whoever subscribes to CloseRequested is responsible
        // for closing it.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Prefers any window whose DataContext is this dialog type, falls back to the main window, and
    /// returns null outside a classic desktop lifetime, which CopyAsync reports as a missing
    /// clipboard.
    /// </summary>
    private static Avalonia.Controls.TopLevel? GetTopLevel()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var w in lifetime.Windows)
            {
                if (w.DataContext is CollectDebugLogsViewModel)
                    return w;
            }

            return lifetime.MainWindow;
        }

        return null;
    }

    partial void OnPhaseChanged(CollectDebugLogsPhase value)
    {
        // The Is* properties are computed from Phase and have no setters, so bindings only refresh
        // when these notifications are raised here.
        OnPropertyChanged(nameof(IsSelecting));
        OnPropertyChanged(nameof(IsCollecting));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsFailed));
    }
}
