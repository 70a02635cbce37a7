using System.Reflection;
using System.Runtime.InteropServices;

namespace GaldaRia.App.Services.Diagnostics;

/// <summary>Captured crash payload: source label, UTC timestamp, exception.</summary>
public sealed record CrashReport(string Source, DateTime UtcTimestamp, Exception Exception)
{
    /// <summary>
    /// Multi-line report — full exception chain with stack traces
    /// plus build, OS, and runtime details — ready for selectable rendering and
    /// the clipboard.
    /// </summary>
    public string FormatForDisplay()
    {
        // The timestamp is written in UTC with a Z suffix and also in local time with its offset,
        // so both readings match.
        var sb = new System.Text.StringBuilder();
        sb.Append("GaldaRia crash — ").Append(Source).Append(" — ")
          .Append(UtcTimestamp.ToString("yyyy-MM-dd HH:mm:ss")).Append("Z (")
          .Append(UtcTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz")).AppendLine(")");
        var assembly = Assembly.GetEntryAssembly();
        // Prefers the informational version (for example "1.2.0+abc"), then the assembly version,
        // then "unknown".
        var version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly?.GetName().Version?.ToString() ?? "unknown";
        sb.Append("Version: ").AppendLine(version);
        sb.Append("OS: ").Append(RuntimeInformation.OSDescription).Append(" (")
          .Append(RuntimeInformation.OSArchitecture).AppendLine(")");
        sb.Append("Runtime: ").AppendLine(RuntimeInformation.FrameworkDescription);
        // Exception.ToString includes the inner exceptions and the stack traces.
        sb.AppendLine().AppendLine(Exception.ToString());
        return sb.ToString();
    }
}
