using System.Collections.Generic;

namespace GaldaRia.App.ViewModels.MainScreen;

/// <summary>
/// Group header for the mod list — pairs a category name with the
/// rows that share it.
/// </summary>
public sealed class NecroidModCategory
{
    public string Name { get; }

    public IReadOnlyList<NecroidModItem> Items { get; }

    /// <summary>
    /// The list is kept as passed, so the rows are shared with the caller, and their order and
    /// grouping are the caller's.
    /// </summary>
    public NecroidModCategory(string name, IReadOnlyList<NecroidModItem> items)
    {
        this.Name = name;
        this.Items = items;
    }
}
