using System;
using System.Collections.Generic;

namespace GaldaRia.App.Services.Changelogs;

/// <summary>
/// One changelog body, parsed from a bundled resource on startup.
///
/// <para><paramref name="Version"/> is the comparable version (used for
/// sorting and "seen" lookups). <paramref name="DisplayVersion"/> is the
/// label shown in user-facing UI, taken from the resource's file name
/// (e.g. <c>v0.8.3.0</c>).</para>
/// </summary>
public sealed record ChangelogEntry(
    Version Version,
    string DisplayVersion,
    IReadOnlyList<string> Lines);
