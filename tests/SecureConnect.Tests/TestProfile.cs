using System.Runtime.CompilerServices;

namespace SecureConnect.Tests;

/// <summary>
/// Points the user's home and application-data folders at a fresh temporary folder before any
/// program code runs, so no test touches a real profile. A legacy data folder is laid there too,
/// for AppPaths to migrate on its first Ensure.
/// </summary>
internal static class TestProfile
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "secureconnect-tests-" + Guid.NewGuid().ToString("N"));
    public static string Config => Path.Combine(Home, "config");
    public static string LegacyFolder => Path.Combine(Config, "SecureConnect");

    /// <summary>The checkout's root folder (the one holding stubs/).</summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(LegacyFolder);
        File.WriteAllText(Path.Combine(LegacyFolder, "servers.json"), "[]");
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }
}
