/*
 * Immutable record pairing a file path with its current VM argument list.
 */
using System.Collections.Generic;

namespace GaldaRia.App.Services.PzJvm;

public sealed record PzJvmJsonFile(string Path, IReadOnlyList<string> CurrentVmArgs);
