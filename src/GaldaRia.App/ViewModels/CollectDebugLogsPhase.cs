/*
 * Defines four phases; an uninitialised value defaults to Selecting, the zero member.
 */
namespace GaldaRia.App.ViewModels;

/// <summary>Collect-logs modal step.</summary>
public enum CollectDebugLogsPhase
{
    Selecting,
    Collecting,
    Done,
    Failed
}
