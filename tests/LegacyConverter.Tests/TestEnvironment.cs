using System.Runtime.CompilerServices;

namespace LegacyConverter.Tests;

/// <summary>
/// Runs once before any test: per-user data goes to a fresh temporary folder, and stubs/ (the
/// stand-ins for programs that can't run here) goes first on the PATH.
/// </summary>
internal static class TestEnvironment
{
    public static string RepoRoot { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "LegacyConverter.slnx")))
            dir = dir.Parent;
        RepoRoot = dir?.FullName ?? Directory.GetCurrentDirectory();

        var data = Path.Combine(Path.GetTempPath(), "lc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(RepoRoot, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>A new empty folder for one test.</summary>
    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
