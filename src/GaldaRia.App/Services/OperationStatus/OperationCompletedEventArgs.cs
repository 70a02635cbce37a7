namespace GaldaRia.App.Services.OperationStatus;

/// <summary>How an operation ended; ErrorMessage is set only for a failure that gave one.</summary>
public sealed class OperationCompletedEventArgs(bool success, string? errorMessage) : EventArgs
{
    public bool Success { get; } = success;
    public string? ErrorMessage { get; } = errorMessage;
}
