using Avalonia.Data.Converters;
using GaldaRia.Core.Models;

namespace GaldaRia.App.ViewModels;

/// <summary>
/// Custom IValueConverters used by the AXAML. Each converter is a stateless singleton.
/// </summary>
public static class Converters
{
    /// <summary>Returns true when the wrapped PlayerType is Staff.</summary>
    public static readonly IValueConverter IsStaff =
        new FuncValueConverter<PlayerType, bool>(t => t == PlayerType.Staff);

    /// <summary>
    /// Two-letter initials for an avatar placeholder. Empty / whitespace
    /// inputs fall back to "?" so the avatar circle never renders blank.
    /// </summary>
    public static readonly IValueConverter Initials =
        new FuncValueConverter<string, string>(s =>
        {
            if (string.IsNullOrWhiteSpace(s)) return "?";
            // Splits on spaces, underscores, hyphens and dots: "john_doe" gives "JD", "ab.c-x"
            // gives "AX".
            var parts = s.Trim().Split([' ', '_', '-', '.'], StringSplitOptions.RemoveEmptyEntries);
            // A name made only of separators, such as "._-", leaves no parts and also falls back
            // to "?".
            if (parts.Length == 0) return "?";
            // A single part gives its first two letters ("alice" → "AL"), or one if it is one
            // letter long.
            return parts.Length == 1
                ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
                : (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
        });
}
