/*
 * Keeps the state of one operation for readers on any thread: its title, status text, progress,
 * log lines and running flag. Every field is read and written under _gate. Each mutator changes
 * state inside the lock and raises its event only after releasing it, so handlers run without the
 * lock held. Start resets everything, so lines added before it are lost. Complete only clears the
 * running flag and leaves the rest readable.
 */
namespace GaldaRia.App.Services.OperationStatus;

/// <summary>
/// Default in-memory implementation of <see cref="IOperationStatusService"/>.
/// </summary>
public sealed class OperationStatusService : IOperationStatusService
{
    private readonly object _gate = new();
    private readonly List<string> _log = [];

    private string _title = string.Empty;
    private string _status = string.Empty;
    private double? _progress;
    private bool _hasDetails;
    private bool _isRunning;

    public string Title
    {
        get { lock (_gate) return _title; }
    }

    public string Status
    {
        get { lock (_gate) return _status; }
    }

    public double? Progress
    {
        get { lock (_gate) return _progress; }
    }

    public bool HasDetails
    {
        get { lock (_gate) return _hasDetails; }
    }

    public bool IsRunning
    {
        get { lock (_gate) return _isRunning; }
    }

    public IReadOnlyList<string> Log
    {
        // Returns a copy, so callers can enumerate it while other threads append. Later lines do
        // not appear in it.
        get { lock (_gate) return [.. _log]; }
    }

    public event EventHandler? Started;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<double?>? ProgressChanged;
    public event EventHandler<string>? LineAppended;
    public event EventHandler<OperationCompletedEventArgs>? Completed;

    public void Start(string title, bool hasDetails = false)
    {
        lock (_gate)
        {
            _title = title;
            _status = string.Empty;
            _progress = null;
            _hasDetails = hasDetails;
            _log.Clear();
            _isRunning = true;
        }

        Started?.Invoke(this, EventArgs.Empty);
    }

    public void SetStatus(string status)
    {
        // A null status is stored and reported as an empty string.
        lock (_gate) _status = status ?? string.Empty;
        StatusChanged?.Invoke(this, status ?? string.Empty);
    }

    public void SetProgress(double? value)
    {
        // Out-of-range values are clamped, so 1.4 becomes 1.0 and -0.2 becomes 0.0. Null passes
        // through unchanged.
        var capped = value is { } v ? Math.Clamp(v, 0.0, 1.0) : (double?)null;
        lock (_gate) _progress = capped;
        ProgressChanged?.Invoke(this, capped);
    }

    public void Append(string line)
    {
        lock (_gate) _log.Add(line);
        LineAppended?.Invoke(this, line);
    }

    public void Complete(bool success, string? errorMessage = null)
    {
        lock (_gate)
        {
            _isRunning = false;
            // On failure with a non-blank message, the message joins the log and is announced
            // through LineAppended before Completed fires. On success the message is not logged,
            // but it is still passed in the event args.
            if (!success && !string.IsNullOrWhiteSpace(errorMessage))
            {
                _log.Add(errorMessage);
            }
        }

        if (!success && !string.IsNullOrWhiteSpace(errorMessage))
        {
            LineAppended?.Invoke(this, errorMessage);
        }

        Completed?.Invoke(this, new OperationCompletedEventArgs(success, errorMessage));
    }
}
