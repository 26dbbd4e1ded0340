using Prilarex.Core;

namespace Prilarex.Data;

/// <summary>Where Prilarex keeps its data. Defaults to the shared ProgramData folder;
/// an override folder or the PRILAREX_DATA variable replaces it. Demo mode uses a demo subfolder.</summary>
public sealed class AppPaths
{
    public string DataDir { get; }
    public string Database => Path.Combine(DataDir, "prilarex.db");
    public string Backups => Path.Combine(DataDir, "backups");
    /// Per-machine files (sync token) the service writes but the cashier must not
    /// overwrite through the shared data folder.
    public string ServiceDir => Path.Combine(DataDir, "service");
    public string Token => Path.Combine(ServiceDir, "sync.token");
    /// Where the token used to live (the shared data folder). Only read to migrate it.
    public string LegacyToken => Path.Combine(DataDir, "sync.token");
    public string Logs => Path.Combine(DataDir, "logs");
    public bool IsDemo { get; }

    public AppPaths(bool demo = false, string? overrideDir = null)
    {
        IsDemo = demo;
        string baseDir = overrideDir
            ?? Environment.GetEnvironmentVariable("PRILAREX_DATA")
            ?? DefaultRoot();
        DataDir = demo ? Path.Combine(baseDir, "demo") : baseDir;
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(Logs);
    }

    private static string DefaultRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, Edition.IsDemo ? "Prilarex Demo" : "Prilarex");
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".prilarex");   // dev / Linux fallback
    }
}
