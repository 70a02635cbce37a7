namespace GaldaRia.App.Services.PzJvm;

/// <summary>Picks the Java heap the game starts with.</summary>
public static class PzHeap
{
    /// <summary>The sizes the settings offer, in GiB; anything else means automatic.</summary>
    private static readonly int[] Choices = [4, 6, 8];

    /// <summary>A stored request that is not one of the offered sizes reads as automatic (null).</summary>
    public static int? Normalize(int? requestedGiB) =>
        requestedGiB is { } gib && Choices.Contains(gib) ? gib : null;

    /// <summary>
    /// The requested size, or automatically 4 GiB below 12 GiB of installed memory, 6 GiB from 12
    /// to 31 GiB and 8 GiB at 32 GiB or more, as the settings panel tells the user.
    /// </summary>
    public static int Resolve(int? requestedGiB, int installedGiB) =>
        Normalize(requestedGiB) ?? installedGiB switch { < 12 => 4, < 32 => 6, _ => 8 };
}
