using RenneTec.Config;
using RenneTec.Core.Models;
using RenneTec.Core.Services;
using RenneTec.Services;

namespace RenneTec.Tests;

public sealed class ProgramTests
{
    /// <summary>
    /// Static, so every test in this class shares one settings folder.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "RenneTec.Tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// LocalApplicationData follows XDG_DATA_HOME here and reads as empty while that folder is
    /// missing, so the settings go to a temporary folder that exists.
    /// </summary>
    static ProgramTests()
    {
        Directory.CreateDirectory(Temp);
        // This is process-wide and set before any test runs, so Load and Save never see an empty
        // data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);
    }

    [Fact]
    public void SavedSettingsLoadAgain()
    {
        var saved = new LauncherConfig
        {
            PatchNotesUrl = "https://patch.test/notes.json",
            InstallDirectory = Path.Combine(Temp, "Spiel"),
            CheckIntervalMinutes = 30,
            GameArguments = ["--gateway", "game.test", "--port", "7000", "--accountUrl", "https://account.test"],
        };
        saved.Save();

        var loaded = LauncherConfig.Load();

        // GameManifestUrl keeps its default here, so that default must survive the round trip too.
        Assert.Equal((saved.GameManifestUrl, saved.PatchNotesUrl, saved.InstallDirectory, saved.CheckIntervalMinutes), (loaded.GameManifestUrl, loaded.PatchNotesUrl, loaded.InstallDirectory, loaded.CheckIntervalMinutes));
        Assert.Equal(saved.GameArguments, loaded.GameArguments);
    }

    [Fact]
    public void ValidateRefusesUnsafeSettings()
    {
        Assert.Throws<InvalidDataException>(() => new LauncherConfig { GameManifestUrl = "http://patch.test/game.json" }.Validate());
        // 0 and 1441 minutes are both refused.
        Assert.Throws<InvalidDataException>(() => new LauncherConfig { CheckIntervalMinutes = 0 }.Validate());
        Assert.Throws<InvalidDataException>(() => new LauncherConfig { CheckIntervalMinutes = 1441 }.Validate());
        // The folder above the launcher's own directory is refused as install directory.
        Assert.Throws<InvalidDataException>(() => new LauncherConfig { InstallDirectory = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))! }.Validate());
    }

    [Fact]
    public void ConnectionDefaultsReplaceLoopbackOnce()
    {
        var config = new LauncherConfig { GameArguments = ["--role", "client", "--gateway", "localhost", "--accountUrl", "https://localhost:5001"] };

        Assert.True(config.UpgradeConnectionDefaults());
        // Loopback values become the defaults, other arguments keep their places, and a missing
        // --port is appended as 7777.
        Assert.Equal(["--role", "client", "--gateway", LauncherConfig.DefaultGateway, "--accountUrl", LauncherConfig.DefaultAccountUrl, "--port", "7777"], config.GameArguments);

        config.GameArguments = ["--gateway", "localhost"];
        // On the same instance a later call changes nothing and returns false, even with loopback
        // back in place.
        Assert.False(config.UpgradeConnectionDefaults());
        Assert.Equal(["--gateway", "localhost"], config.GameArguments);
    }

    [Fact]
    public async Task LauncherUpdateOnlyWhenNewer()
    {
        using var server = new PatchServer();
        using var http = server.Client();
        var updates = new LauncherUpdateService(new ManifestService(http), new DownloadService(http));
        var package = PatchServer.Entry("RenneTec.exe", "launcher");

        server.Serve("https://patch.test/launcher.json", new LauncherManifest(1, "99.0.0", "https://patch.test/RenneTec.exe", package.Size, package.Sha256));
        Assert.Equal("99.0.0", (await updates.CheckAsync("https://patch.test/launcher.json", default))?.Version);

        // A version equal to the running launcher reads as no update.
        server.Serve("https://patch.test/launcher.json", new LauncherManifest(1, LauncherUpdateService.CurrentVersion.ToString(), "https://patch.test/RenneTec.exe", package.Size, package.Sha256));
        Assert.Null(await updates.CheckAsync("https://patch.test/launcher.json", default));
    }

    [Fact]
    public void GameStartsOnlyFromAFinishedInstallation()
    {
        var installation = new InstallationService(Path.Combine(Temp, Guid.NewGuid().ToString("N")));

        // A root without an installed record refuses to start the game.
        Assert.Contains("nicht installiert", Assert.Throws<IOException>(() => new GameService().Start(installation, [])).Message);

        // A pending marker also refuses the start, with a message asking for repair.
        installation.MarkPending();
        Assert.Contains("repariert", Assert.Throws<IOException>(() => new GameService().Start(installation, [])).Message);
    }
}
