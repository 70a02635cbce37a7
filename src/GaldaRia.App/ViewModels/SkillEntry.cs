namespace GaldaRia.App.ViewModels;

/// <summary>
/// One skill and its level.
/// </summary>
public sealed record SkillEntry(string Name, int Level);
