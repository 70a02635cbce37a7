using Xunit;

// Every test points HOME and XDG_DATA_HOME at a folder of its own; both are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaRia.Tests;

/// <summary>A fresh HOME and XDG_DATA_HOME for one test, removed when it ends.</summary>
public sealed class TempHome : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("galdaria-").FullName;
    public string DataHome => Path.Combine(Root, "home", ".local", "share");

    public TempHome()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
