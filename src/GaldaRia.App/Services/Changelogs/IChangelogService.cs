namespace GaldaRia.App.Services.Changelogs;

/// <summary>Release history.</summary>
public interface IChangelogService
{
    /// <summary>Every entry.</summary>
    IReadOnlyList<ChangelogEntry> All { get; }

    /// <summary>
    /// Entries not yet seen since <paramref name="lastSeen"/>, up to <paramref name="current"/>.
    /// </summary>
    IReadOnlyList<ChangelogEntry> GetUnseen(Version? lastSeen, Version current);
}
