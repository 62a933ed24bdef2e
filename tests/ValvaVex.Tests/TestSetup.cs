using System.Runtime.CompilerServices;

// The programs keep their state in statics (Places.Sandbox, Settings.Current, Model.Fake...): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValvaVex.Tests;

static class TestSetup
{
    /// <summary>The app's data folder (LocalApplicationData is $XDG_DATA_HOME here) goes to a temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("valvavex-tests-").FullName);
}
