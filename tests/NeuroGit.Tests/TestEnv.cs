using System.Runtime.CompilerServices;

namespace NeuroGit.Tests;

/// <summary>
/// Points %AppData% (XDG_CONFIG_HOME on Linux) at a fresh temporary folder before any test runs,
/// so settings, logs and licence state never touch the user's own.
/// </summary>
static class TestEnv
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "neurogit-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }
}
