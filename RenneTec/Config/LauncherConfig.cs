/*
 * Holds the launcher's settings and loads them from the per-user settings file, falling back to
 * the copy shipped beside the executable and then to built-in defaults. Load validates the result
 * before UpgradeConnectionDefaults rewrites the game's connection arguments once, tracked by
 * ConnectionDefaultsVersion. It writes the result back only when a per-user file already exists.
 * Save validates again before writing, so a configuration that fails Validate is never written to
 * disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using RenneTec.Core.Models;
using RenneTec.Core.Utilities;

namespace RenneTec.Config;

public sealed class LauncherConfig
{
    public const string DefaultGateway = "game.demo.example";
    public const string DefaultAccountUrl = "https://patch.demo.example";

    /// <summary>
    /// Zero for files written before connection defaults were tracked; UpgradeConnectionDefaults
    /// sets it to 1 so the rewrite runs only once.
    /// </summary>
    public int ConnectionDefaultsVersion { get; set; }

    public string GameManifestUrl { get; set; } = "https://patch.demo.example/manifests/game.json";

    public string LauncherManifestUrl { get; set; } = "https://patch.demo.example/launcher/launcher-manifest.json";

    public string PatchNotesUrl { get; set; } = "https://patch.demo.example/manifests/patchnotes.json";

    public string[] GameArguments { get; set; } = ["--role", "client", "--gateway", DefaultGateway, "--port", "7777", "--accountUrl", DefaultAccountUrl];

    public int CheckIntervalMinutes { get; set; } = 15;

    public string InstallDirectory { get; set; } = Path.Combine(DataDirectory, "Game");

    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telvavio");

    public static string UserPath => Path.Combine(DataDirectory, "launcher-settings.json");

    public static LauncherConfig Load()
    {
        string bundled = Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
        // The per-user file wins over the bundled one; when neither exists, the property
        // initializers supply every value.
        string selected = File.Exists(UserPath) ? UserPath : bundled;
        var config = File.Exists(selected) ? ManifestJson.Read<LauncherConfig>(File.ReadAllText(selected)) : new LauncherConfig();
        config.Validate();
        bool migrated = config.UpgradeConnectionDefaults();
        // A migrated bundled or default configuration stays in memory only, so the upgrade repeats
        // on every load until the user saves.
        if (migrated && File.Exists(UserPath))
        {
            config.Save();
        }

        return config;
    }

    public bool UpgradeConnectionDefaults()
    {
        if (ConnectionDefaultsVersion >= 1)
        {
            return false;
        }

        var args = GameArguments.ToList();
        // Only the first occurrence of each key is examined. Example: [--gateway, localhost,
        // --port] gets the gateway replaced, then --accountUrl and its default appended, then 7777
        // inserted after the bare --port, giving [--gateway, DefaultGateway, --port, 7777,
        // --accountUrl, DefaultAccountUrl].
        void SetDefault(string key, string value, Func<string, bool> legacy)
        {
            int index = args.IndexOf(key);
            if (index < 0)
            {
                args.AddRange([key, value]);
            }
            else if (index + 1 == args.Count || args[index + 1].StartsWith("--"))
            {
                args.Insert(index + 1, value);
            }
            else if (legacy(args[index + 1]))
            {
                args[index + 1] = value;
            }
        }
        SetDefault("--gateway", DefaultGateway, value => value is "127.0.0.1" or "localhost" or "::1" or "203.0.113.10");
        SetDefault("--accountUrl", DefaultAccountUrl, value => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.IsLoopback);
        // The predicate never matches, so an existing port value is kept and only a missing one is
        // filled in.
        SetDefault("--port", "7777", _ => false);
        GameArguments = [.. args];
        ConnectionDefaultsVersion = 1;
        return true;
    }

    public void Validate()
    {
        if (!string.IsNullOrWhiteSpace(GameManifestUrl))
        {
            SafePaths.Https(GameManifestUrl);
        }

        if (!string.IsNullOrWhiteSpace(LauncherManifestUrl))
        {
            SafePaths.Https(LauncherManifestUrl);
        }

        if (!string.IsNullOrWhiteSpace(PatchNotesUrl))
        {
            SafePaths.Https(PatchNotesUrl);
        }

        if (GameArguments is null || GameArguments.Any(static a => a is null))
        {
            throw new InvalidDataException("Ungültige Startparameter.");
        }

        // Allows from one minute up to one day.
        if (CheckIntervalMinutes is < 1 or > 1440)
        {
            throw new InvalidDataException("Prüfintervall muss zwischen 1 und 1440 Minuten liegen.");
        }

        if (!Path.IsPathFullyQualified(InstallDirectory))
        {
            throw new InvalidDataException("Bitte einen absoluten Installationspfad wählen.");
        }

        // Trailing separators are trimmed so C:\Apps\ and C:\Apps compare equal and the separator
        // appended below is not doubled. Example: install C:\Apps with the launcher in
        // C:\Apps\Launcher is rejected because the launcher path starts with C:\Apps\.
        string install = Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string app = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (install.Equals(app, StringComparison.OrdinalIgnoreCase) || app.StartsWith(install + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Spiel und Launcher benötigen getrennte Ordner.");
        }

        SafePaths.RejectLinks(install);
    }

    public void Save()
    {
        Validate();
        Directory.CreateDirectory(DataDirectory);
        // Writing to a .new file and moving it over the old one leaves the previous settings
        // intact if serialization or writing fails.
        File.WriteAllText(UserPath + ".new", JsonSerializer.Serialize(this, ManifestJson.Options));
        File.Move(UserPath + ".new", UserPath, overwrite: true);
    }
}
