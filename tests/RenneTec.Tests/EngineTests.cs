using RenneTec.Core.Models;
using RenneTec.Core.Services;

namespace RenneTec.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly PatchServer server = new();
    /// <summary>
    /// A fresh GUID folder per test instance keeps runs from sharing or inheriting an installation.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "RenneTec.Tests", Guid.NewGuid().ToString("N"));
    private readonly InstallationService installation;

    public EngineTests() => installation = new InstallationService(root);

    public void Dispose()
    {
        server.Dispose();
        // The recursive delete removes the installation and its state folder; the check skips
        // tests that never created the root.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(root, path));

    /// <summary>Fetches, plans and applies the served manifest as MainViewModel.RunAsync does.</summary>
    private async Task<UpdatePlan> CheckAsync(bool apply = true)
    {
        using var http = server.Client();
        // The lock is held across fetch, plan and apply; a second AcquireLock while it is held
        // throws IOException.
        using var _ = installation.AcquireLock();
        var manifest = await new ManifestService(http).FetchAsync<GameManifest>(PatchServer.ManifestUrl, default);
        var updater = new UpdateService(installation, new DownloadService(http));
        var plan = await updater.PlanAsync(manifest, null, default);
        if (apply) await updater.ApplyAsync(plan, null, default);
        return plan;
    }

    [Fact]
    public async Task InstallsIntoEmptyRoot()
    {
        server.Publish("1.0.0", ("Telvavio.exe", "game"), ("data/world.pak", "world"));

        var plan = await CheckAsync();

        Assert.Equal(2, plan.Changed.Count);
        Assert.Equal("game", Read("Telvavio.exe"));
        Assert.Equal("world", Read("data/world.pak"));
        Assert.Equal("1.0.0", installation.ReadInstalled()!.Version);
        // After a successful apply, no pending marker remains and staging holds no leftover files.
        Assert.False(File.Exists(installation.PendingPath));
        Assert.Empty(Directory.GetFiles(Path.Combine(installation.StateDirectory, "staging")));
        // Planning again without applying must find nothing to change, because disk already
        // matches the manifest.
        Assert.Empty((await CheckAsync(false)).Changed);
    }

    [Fact]
    public async Task UpdatesAndRepairs()
    {
        server.Publish("1.0.0", ("Telvavio.exe", "game"), ("data/world.pak", "world"), ("old.pak", "old"));
        await CheckAsync();
        server.Publish("1.1.0", ("Telvavio.exe", "game"), ("data/world.pak", "world 2"));

        var update = await CheckAsync();

        // Telvavio.exe keeps its content, so only the changed file is planned; old.pak, no longer
        // listed, is deleted.
        Assert.Equal(["data/world.pak"], update.Changed.Select(f => f.Path));
        Assert.Equal("world 2", Read("data/world.pak"));
        Assert.False(File.Exists(Path.Combine(root, "old.pak")));
        // A file damaged on disk is found by the next check and restored, leaving unchanged files
        // out of the plan.
        File.WriteAllText(Path.Combine(root, "Telvavio.exe"), "damaged");

        var repair = await CheckAsync();

        Assert.Equal(["Telvavio.exe"], repair.Changed.Select(f => f.Path));
        Assert.Equal("game", Read("Telvavio.exe"));
    }

    [Fact]
    public async Task DamagedDownloadLeavesInstallationAsItWas()
    {
        server.Publish("1.0.0", ("Telvavio.exe", "game"), ("data/world.pak", "world"));
        await CheckAsync();
        server.Publish("1.1.0", ("Telvavio.exe", "game"), ("data/world.pak", "world 2"));
        // This must follow Publish, which would otherwise serve the right bytes again; the body no
        // longer matches the manifest's size and hash.
        server.Serve(PatchServer.BaseUrl + "data/world.pak", "world X");

        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync());

        // The failed download leaves old content, the old installed version, no pending marker and
        // an empty staging folder.
        Assert.Equal("world", Read("data/world.pak"));
        Assert.Equal("1.0.0", installation.ReadInstalled()!.Version);
        Assert.False(File.Exists(installation.PendingPath));
        Assert.Empty(Directory.GetFiles(Path.Combine(installation.StateDirectory, "staging")));
    }

    [Fact]
    public async Task OneOperationHoldsTheInstallationAndAnUnreadableRecordReadsAsNone()
    {
        using (installation.AcquireLock())
            Assert.Throws<IOException>(() => installation.AcquireLock());
        // Once the first lock is disposed, the installation can be locked again.
        installation.AcquireLock().Dispose();

        server.Publish("1.0.0", ("Telvavio.exe", "game"));
        await CheckAsync();
        // A corrupt installed record reads as null instead of throwing.
        File.WriteAllText(Path.Combine(installation.StateDirectory, "installed.json"), "{ broken");

        Assert.Null(installation.ReadInstalled());
    }

    [Fact]
    public async Task FetchesAndParsesPatchNotes()
    {
        var release = new PatchNotesRelease("1.1.0", "2026-12-01", "Winter", "Neue Gebiete.", [new("Neu", ["Eishöhle", "Schlitten"])]);
        server.Serve("https://patch.test/manifests/patchnotes.json", new PatchNotesDocument(1, [release]));
        using var http = server.Client();

        var document = await new ManifestService(http).FetchAsync<PatchNotesDocument>("https://patch.test/manifests/patchnotes.json", default);
        // Mixed "\r\n" and "\n" endings must parse the same as the served document.
        var parsed = PatchNotesParser.Parse("# 1.1.0 · Winter\r\n2026-12-01\n\nNeue Gebiete.\n## Neu\n- Eishöhle\n- Schlitten\n");

        Assert.Equal("Schlitten", document.Releases.Single().Sections.Single().Items[1]);
        Assert.Equal((release.Version, release.Date, release.Title, release.Intro), (parsed.Version, parsed.Date, parsed.Title, parsed.Intro));
        Assert.Equal(release.Sections.Single().Items, parsed.Sections.Single().Items);
    }

    /// <summary>
    /// Both a heading such as "Intern" and an item before any heading must be refused.
    /// </summary>
    [Theory]
    [InlineData("# 1.1.0 · Winter\n2026-12-01\n## Intern\n- Geheim\n")]
    [InlineData("# 1.1.0 · Winter\n2026-12-01\n- Eishöhle\n## Neu\n- Schlitten\n")]
    public void PatchNotesParserRefusesWhatIsNotPublished(string markdown)
    {
        Assert.Throws<InvalidDataException>(() => PatchNotesParser.Parse(markdown));
    }

    /// <summary>
    /// Cases: a path leaving the root, paths differing only in case, a path that is also a folder,
    /// an executable not listed, a plain-http base.
    /// </summary>
    [Theory]
    [InlineData(PatchServer.BaseUrl, "Telvavio.exe", "Telvavio.exe", "../outside.pak")]
    [InlineData(PatchServer.BaseUrl, "Telvavio.exe", "Telvavio.exe", "data/a.pak", "DATA/A.pak")]
    [InlineData(PatchServer.BaseUrl, "Telvavio.exe", "Telvavio.exe", "data", "data/a.pak")]
    [InlineData(PatchServer.BaseUrl, "Telvavio.exe", "data/a.pak")]
    [InlineData("http://patch.test/game/", "Telvavio.exe", "Telvavio.exe")]
    public async Task ManifestRulesGuardTheInstallRoot(string baseUrl, string executable, params string[] paths)
    {
        // Each file's text is its own path; the content never matters because fetching must
        // already fail.
        server.Serve(PatchServer.ManifestUrl, new GameManifest(1, "1.0.0", baseUrl, executable, paths.Select(p => PatchServer.Entry(p, p)).ToList()));
        using var http = server.Client();

        await Assert.ThrowsAsync<InvalidDataException>(() => new ManifestService(http).FetchAsync<GameManifest>(PatchServer.ManifestUrl, default));
    }
}
