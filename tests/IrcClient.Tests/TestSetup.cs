using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// PreferencesManager is static: tests that touch it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IrcClient.Tests;

static class TestSetup
{
    // Before any test runs: the app's data folder (Environment.SpecialFolder.ApplicationData,
    // which is $XDG_CONFIG_HOME on Linux) points at a fresh temporary folder, never the user's.
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        string root = Path.Combine(Path.GetTempPath(), "ircclient-tests-" + Guid.NewGuid().ToString("N"));
        // It must exist: GetFolderPath gives "" (the current folder) for a folder that doesn't.
        string config = Directory.CreateDirectory(Path.Combine(root, ".config")).FullName;
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        };
    }
}
