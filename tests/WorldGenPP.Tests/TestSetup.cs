using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldGenPP.Tests;

internal static class TestSetup
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "wgpp-tests-" + Guid.NewGuid().ToString("N"));

    // Points the application-data folder at a temporary directory before anything reads it.
    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }
}
