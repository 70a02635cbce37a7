namespace GaldaRia.App.Services.OperationStatus;

/// <summary>
/// Single long-running-operation progress surface (status, percent, log, completion).
/// </summary>
public interface IOperationStatusService
{
    string? Title { get; }
    string? Status { get; }
    /// <summary>
    /// Progress is a 0–1 fraction as given to SetProgress; null means indeterminate.
    /// </summary>
    double? Progress { get; }

    bool HasDetails { get; }

    IReadOnlyList<string> Log { get; }

    bool IsRunning { get; }

    /// <summary>
    /// hasDetails defaults to false when the caller leaves it out.
    /// </summary>
    void Start(string title, bool hasDetails = false);
    void SetStatus(string status);

    /// <summary>Fraction 0–1 (the status bar shows it as a percentage), or null for indeterminate.</summary>
    void SetProgress(double? value);

    void Append(string line);
    /// <summary>
    /// errorMessage is optional, so a failure can be reported without any text.
    /// </summary>
    void Complete(bool success, string? errorMessage = null);

    event EventHandler? Started;
    event EventHandler<string>? StatusChanged;
    event EventHandler<double?>? ProgressChanged;
    event EventHandler<string>? LineAppended;
    event EventHandler<OperationCompletedEventArgs>? Completed;
}
