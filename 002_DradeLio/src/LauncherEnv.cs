using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Elrivia.Update;

namespace DradeLio;

/// <summary>
/// Where this launcher lives and what it was asked to do: HOME, the pre-rebrand HOME it is carried
/// over from, the settings and the log.
/// </summary>
public sealed class LauncherEnv
{
    /// <summary>The file this process runs from.</summary>
    public static string RunningPath => Environment.ProcessPath ?? "";

    /// <summary>The build number stamped at publish (-p:LauncherBuild=N); 0 for a build that was not stamped.</summary>
    public static long OwnBuild { get; } = long.TryParse(typeof(LauncherEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "LauncherBuild")?.Value, out var build) ? build : 0;

    private static readonly string Exe = OperatingSystem.IsWindows() ? ".exe" : "";

    public string Home { get; }

    /// <summary>The pre-rebrand home, while it still exists.</summary>
    public string? LegacyHome { get; }

    public Settings Settings { get; }

    public bool AutoPlay { get; }

    public string Platform => RuntimeInformation.RuntimeIdentifier;

    public string InstalledLauncherPath => Path.Combine(Home, LegacyLayout.LauncherName + Exe);

    public string? LegacyLauncherPath => LegacyHome == null ? null : Path.Combine(LegacyHome, LegacyLayout.LegacyLauncherName + Exe);

    public bool RunningInstalledCopy => SelfUpdater.SamePath(RunningPath, InstalledLauncherPath);

    private string SettingsPath => Path.Combine(Home, "settings.json");

    public LauncherEnv(string[] args)
    {
        var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        Home = Path.Combine(data, LegacyLayout.HomeName);
        var legacy = Path.Combine(data, LegacyLayout.LegacyHomeName);
        LegacyHome = Directory.Exists(legacy) ? legacy : null;
        AutoPlay = args.Contains("--play");

        // The old home is merged first, so its settings are the ones loaded when this home had none.
        foreach (var line in LegacyLayout.MigrateHome(LegacyHome, Home, RunningPath).Log)
        {
            Log(line);
        }
        Settings = Load();
        if (LegacyHome != null)
        {
            var gameFolder = LegacyLayout.Rebase(Settings.GameFolder, LegacyHome, Home);
            if (gameFolder != Settings.GameFolder)
            {
                Log($"rebrand: game folder {Settings.GameFolder} → {gameFolder}");
                Settings.GameFolder = gameFolder;
                Save();
            }
        }
    }

    private Settings Load()
    {
        Settings? settings = null;
        try
        {
            if (File.Exists(SettingsPath))
            {
                settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(SettingsPath));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log("settings: " + ex.Message + " — using the defaults");
        }
        settings ??= new Settings();
        if (string.IsNullOrEmpty(settings.GameFolder))
        {
            settings.GameFolder = Path.Combine(Home, "game");
        }
        return settings;
    }

    public void Save()
    {
        Installer.WriteAtomic(SettingsPath, JsonSerializer.SerializeToUtf8Bytes(Settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Appends to HOME/launcher.log; logging never stops the launcher.</summary>
    public void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Home);
            File.AppendAllText(Path.Combine(Home, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    public IContentSource CreateSource() => new HttpContentSource(Settings.UpdateUrl);
}

/// <summary>HOME/settings.json. The production addresses are the defaults; a settings file can point them elsewhere.</summary>
public sealed class Settings
{
    public string Channel { get; set; } = "alpha";

    /// <summary>Empty means HOME/game.</summary>
    public string GameFolder { get; set; } = "";

    public string UpdateUrl { get; set; } = "https://game-site.example/updates/";

    /// <summary>Empty means AccountsApi's production address.</summary>
    public string AccountsUrl { get; set; } = "";

    public string StatusUrl { get; set; } = "https://game-site.example/status.json";

    public bool KeepSignedIn { get; set; } = true;

    public bool CloseOnPlay { get; set; }
}
