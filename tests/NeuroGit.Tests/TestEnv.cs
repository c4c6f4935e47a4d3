using System.Runtime.CompilerServices;

namespace NeuroGit.Tests;

/// <summary>
/// Points %AppData% (XDG_CONFIG_HOME on Linux) at a fresh temporary folder before any test runs,
/// so settings, logs and licence state never touch the user's own; git reads its config there too.
/// </summary>
static class TestEnv
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "neurogit-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "git"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        // git's global config is that file alone, so a user's ~/.gitconfig (and identity) plays no part.
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", Path.Combine(AppData, "git", "config"));
        // The submodule tests clone from local folders, which git allows only when asked.
        File.WriteAllText(Path.Combine(AppData, "git", "config"), "[protocol \"file\"]\n\tallow = always\n");
    }
}
