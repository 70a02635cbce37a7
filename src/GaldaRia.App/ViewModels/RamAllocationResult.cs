namespace GaldaRia.App.ViewModels;

/// <summary>The user's answer in the RAM allocation window.</summary>
public enum RamAllocationResult
{
    Consented,
    Declined,
}
