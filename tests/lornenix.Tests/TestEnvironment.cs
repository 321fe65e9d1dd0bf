using System.Runtime.CompilerServices;

namespace lornenix.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temporary folder before any test runs,
/// so settings, finance, print tickets and logs never touch the real one.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "lornenix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static string AppFolder => Path.Combine(ConfigHome, "IxleraPrintServer");
}
