using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M_Transparent.Tests;

internal static class TestHome
{
    // test.runsettings points HOME at a folder of the tests' own; it starts empty on each run.
    [ModuleInitializer]
    internal static void Clear()
    {
        // The module initializer runs once, before any test.
        var home = Environment.GetEnvironmentVariable("HOME")!;
        // Refuses to delete anything unless HOME lies under the temp folder.
        Assert.StartsWith(Path.GetTempPath(), home);
        if (Directory.Exists(home))
        {
            Directory.Delete(home, recursive: true);
        }

        Directory.CreateDirectory(home);
    }
}
