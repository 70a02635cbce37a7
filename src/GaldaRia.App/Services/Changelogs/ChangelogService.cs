using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace GaldaRia.App.Services.Changelogs;

/// <summary>
/// Loads embedded changelog resources at ctor time.
///
/// <para>Resources are named <c>Changelogs.vX.Y.Z.txt</c>. Version is parsed
/// from the resource name so adding a new release is a single file dump —
/// no enumerated manifest to keep in sync.</para>
///
/// <para>Each line is trimmed on load; blank lines and <c>#</c> comment lines
/// are dropped so callers can render the bodies directly.</para>
/// </summary>
public sealed class ChangelogService : IChangelogService
{
    private const string ResourcePrefix = "Changelogs.";

    /// <inheritdoc/>
    public IReadOnlyList<ChangelogEntry> All { get; }

    public ChangelogService(ILogger<ChangelogService> log)
    {
        var asm = typeof(ChangelogService).Assembly;

        var entries = new List<ChangelogEntry>();

        const string txt = ".txt";

        // Resource order is not relied on; entries are sorted by version after the loop.
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                || !name.EndsWith(txt, StringComparison.Ordinal))
            {
                continue;
            }

            var fileToken = name[ResourcePrefix.Length..^txt.Length];
            var fileVersion = TryParseVersion(fileToken);
            if (fileVersion is null)
            {
                log.LogWarning("Skipping changelog resource with unparseable version: {Resource}", name);
                continue;
            }

            var lines = ReadLines(asm, name);

            // A file holding only blank or "#" lines produces no entry at all.
            if (lines.Count == 0)
            {
                log.LogDebug("Changelog {Version} is empty; skipping.", fileToken);
                continue;
            }

            entries.Add(new ChangelogEntry(fileVersion, fileToken, lines));
        }

        // Newest first — that's the order the window renders.
        All = entries.OrderByDescending(e => e.Version).ToArray();
    }

    /// <inheritdoc/>
    public IReadOnlyList<ChangelogEntry> GetUnseen(Version? lastSeen, Version current)
        => All.Where(e =>
                e.Version <= current
                && (lastSeen is null || e.Version > lastSeen))
            .ToArray();

    private static Version? TryParseVersion(string token)
    {
        // File names use 'v' prefixes ("v0.8.0.txt"); System.Version doesn't.
        var stripped = token.StartsWith('v') || token.StartsWith('V')
            ? token[1..] : token;

        // Drop any pre-release suffix ("-rc.1") — System.Version chokes on it.
        var dash = stripped.IndexOf('-');
        // Everything from the first dash on is dropped, so "v0.9.0-rc.1" sorts and compares equal
        // to "v0.9.0".
        if (dash >= 0) stripped = stripped[..dash];

        // Version.TryParse needs two to four numeric parts, so "v1" or "v1.2.3.4.5" yields null
        // and the resource is skipped with a warning.
        return Version.TryParse(stripped, out var v) ? v : null;
    }

    /// <summary>
    /// Returns trimmed rows in file order, without blank lines and without lines whose first
    /// non-space character is '#'.
    /// </summary>
    private static IReadOnlyList<string> ReadLines(Assembly asm, string resourceName)
    {
        using var stream = asm.GetManifestResourceStream(resourceName);
        // A missing stream reads as no lines, which the constructor then treats as an empty
        // changelog and skips.
        if (stream is null) return Array.Empty<string>();

        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        string? row;
        while ((row = reader.ReadLine()) is not null)
        {
            // Strip surrounding whitespace so the UI can render rows as-is.
            var trimmed = row.Trim();
            if (trimmed.Length == 0) continue;            // collapse blank lines
            if (trimmed.StartsWith('#')) continue;         // skip comment lines
            lines.Add(trimmed);
        }
        return lines;
    }
}
