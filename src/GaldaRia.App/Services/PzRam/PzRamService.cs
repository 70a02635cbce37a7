using System.Globalization;

namespace GaldaRia.App.Services.PzRam;

/// <summary>Whether the launcher manages the game's heap setting.</summary>
public enum RamManagementMode
{
    Undecided,
    Enabled,
    Disabled,
}

public static class PzRamService
{
    /// <summary>"-Xmx8g", "8G" or "8192m" read as "8 GB"; anything unreadable is shown as given.</summary>
    public static string XmxToFriendlyGb(string xmx)
    {
        var value = xmx.Trim();
        if (value.StartsWith("-Xmx", StringComparison.Ordinal)) value = value[4..];
        if (value.Length < 2 || !double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            return xmx;
        var gb = char.ToLowerInvariant(value[^1]) switch
        {
            'g' => amount,
            'm' => amount / 1024,
            'k' => amount / (1024 * 1024),
            _ => double.NaN,
        };
        return double.IsNaN(gb) ? xmx : $"{gb.ToString("0.#", CultureInfo.InvariantCulture)} GB";
    }
}
