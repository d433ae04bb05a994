/*
 * Acts as the WPF view model of a game launcher: it checks, installs, repairs and starts the game
 * through the installation, manifest, download and update services, shows patch notes, and offers
 * launcher self-updates. RunAsync is the central path. It fetches the game manifest, builds an
 * update plan and applies it (except on an automatic check with nothing installed), may then start
 * the game and shut down, and finally checks for a launcher update that it may install once on its
 * own. The busy flag and the shared cancellation source keep only one operation running at a time
 * and let Cancel reach it. RefreshInstallation derives the ready state, which drives the primary
 * label and the "new" marks on patch notes, and a timer repeats the automatic check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenneTec.Config;
using RenneTec.Core.Models;
using RenneTec.Services;
using RenneTec.Core.Services;

namespace RenneTec.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The client's own timeout is disabled, so requests are bounded only by the tokens passed in,
    /// and redirects are not followed automatically.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly GameService game = new();
    private readonly DispatcherTimer timer = new();
    private readonly LauncherConfig config;
    /// <summary>
    /// Cancellation source of the running operation. It is null while idle, is cancelled by
    /// CancelCommand and Dispose, and is disposed in each operation's finally block.
    /// </summary>
    private CancellationTokenSource? operation;
    private LauncherManifest? launcherUpdate;
    /// <summary>
    /// ready is true only after RefreshInstallation found an installed manifest, no pending marker
    /// and the executable. It switches the label between play and install and decides whether the
    /// primary action starts the game.
    /// </summary>
    private bool busy, ready;
    /// <summary>
    /// Limits the automatic launcher self-update to one attempt per instance, so a failing update
    /// is not retried on every timer tick.
    /// </summary>
    private bool launcherAutoUpdateTried;
    private string status = "Dein nächstes Abenteuer wartet.";
    private string detail = "Installiere Telvavio und entdecke eine Welt voller Möglichkeiten.";
    private string version = "NICHT INSTALLIERT";
    private string transfer = "Bereit";
    private string updateText = "";
    private double percent;
    private string? installedGameVersion;
    private IReadOnlyList<PatchNotesEntry> patchNotes = Array.Empty<PatchNotesEntry>();
    private PatchNotesEntry? selectedPatchNotes;

    public MainViewModel(LauncherConfig config)
    {
        this.config = config;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RenneTec/" + LauncherUpdateService.CurrentVersion);
        // The returned tasks are discarded. Failures inside RunAsync's try block are turned into
        // status text instead of being thrown.
        PrimaryCommand = new(() => _ = RunAsync(true), () => !IsBusy);
        RepairCommand = new(() => _ = RunAsync(false), () => !IsBusy);
        // This only signals the token. IsBusy is reset later by the running operation's finally
        // block once the services stop.
        CancelCommand = new(() => { operation?.Cancel(); Detail = "Vorgang wird sicher beendet …"; }, () => IsBusy);
        SettingsCommand = new(OpenSettings, () => !IsBusy);
        DiscordCommand = new(() =>
        {
            try { Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                LauncherLog.Write("Discord-Einladung konnte nicht geöffnet werden", ex);
                MessageBox.Show("Die Discord-Einladung konnte nicht geöffnet werden.\nDu kannst diesen Link im Browser aufrufen:\nhttps://discord.gg/example-invite", "Telvavio – Discord", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        });
        // launcherUpdate has no change notification, so this button's state is re-evaluated only
        // when IsBusy changes. That happens when RunAsync clears IsBusy after setting
        // launcherUpdate.
        LauncherUpdateCommand = new(() => _ = InstallLauncherUpdateAsync(), () => !IsBusy && launcherUpdate is not null);
        // ArgumentList passes the folder as a single quoted argument, and the directory is created
        // first so the file explorer always has a folder to open.
        LogsCommand = new(() => { Directory.CreateDirectory(LauncherLog.DirectoryPath); var info = new ProcessStartInfo("explorer.exe"); info.ArgumentList.Add(LauncherLog.DirectoryPath); info.UseShellExecute=false; using Process? _ = Process.Start(info); });
        timer.Interval = TimeSpan.FromMinutes(config.CheckIntervalMinutes);
        // Patch notes reload on every tick. The automatic check is skipped while another operation
        // runs or the game is running, so play is never interrupted.
        timer.Tick += async (_, _) => { _ = LoadPatchNotesAsync(); if (!IsBusy && !game.IsRunning(config.InstallDirectory)) await RunAsync(false, true); };
        RefreshInstallation();
    }

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand DiscordCommand { get; }
    public RelayCommand LauncherUpdateCommand { get; }
    public RelayCommand LogsCommand { get; }
    /// <summary>
    /// The setter also notifies IsIdle and PrimaryLabel and re-queries every conditional command,
    /// so buttons enable and disable whenever an operation starts or ends.
    /// </summary>
    public bool IsBusy { get => busy; private set { busy=value; Changed(); Changed(nameof(IsIdle)); Changed(nameof(PrimaryLabel)); RefreshCommands(); } }
    public bool IsIdle => !IsBusy;
    public string PrimaryLabel => IsBusy ? "WIRD VORBEREITET …" : ready ? "SPIELEN  →" : "INSTALLIEREN  ↓";
    public string Status { get => status; private set { status=value; Changed(); } }
    public string Detail { get => detail; private set { detail=value; Changed(); } }
    public string InstalledVersion { get => version; private set { version=value; Changed(); } }
    public string Transfer { get => transfer; private set { transfer=value; Changed(); } }
    /// <summary>
    /// HasLauncherUpdate is notified here because it reads launcherUpdate, so UpdateText must be
    /// assigned after that field.
    /// </summary>
    public string UpdateText { get => updateText; private set { updateText=value; Changed(); Changed(nameof(HasLauncherUpdate)); } }
    public bool HasLauncherUpdate => launcherUpdate is not null;
    public double Percent { get => percent; private set { percent=value; Changed(); } }
    public string LauncherVersion => "LAUNCHER " + LauncherUpdateService.CurrentVersion.ToString(3);
    public string InstallDirectory => config.InstallDirectory;
    public IReadOnlyList<PatchNotesEntry> PatchNotes { get => patchNotes; private set { patchNotes=value; Changed(); Changed(nameof(HasPatchNotes)); } }
    public PatchNotesEntry? SelectedPatchNotes { get => selectedPatchNotes; set { selectedPatchNotes=value; Changed(); } }
    public bool HasPatchNotes => patchNotes.Count > 0;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The timer starts only after the first check finishes, so the first tick follows a full
    /// interval later.
    /// </summary>
    public async Task InitializeAsync()
    {
        _ = LoadPatchNotesAsync();
        await RunAsync(false, true);
        timer.Start();
    }

    private async Task RunAsync(bool primary, bool automatic = false)
    {
        // A second start while an operation runs is ignored rather than queued.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(config.GameManifestUrl))
        {
            Status = "Willkommen in Telvavio";
            Detail = "Unter Einstellungen die HTTPS-Patchadresse und den Spielordner eintragen.";
            // Automatic runs never pop up the settings dialog; only a user action does.
            if (!automatic) OpenSettings();
            return;
        }
        if (game.IsRunning(config.InstallDirectory))
        {
            Status = "Telvavio läuft";
            Detail = "Beende das Spiel, um Dateien zu prüfen oder Updates zu installieren.";
            return;
        }

        // Captured before the run because RefreshInstallation later changes ready. Play starts the
        // game only if it was already installed, so the Install label installs without launching.
        var startAfter = primary && ready;
        var installLauncherUpdate = false;
        IsBusy = true;
        Percent = 0;
        operation = new();
        var token = operation.Token;
        var progress = CreateProgress();
        try
        {
            var installation = new InstallationService(config.InstallDirectory);
            // The lock is released when the try block is left, including on the early return after
            // starting the game and before any catch runs.
            using var _ = installation.AcquireLock();
            var manifests = new ManifestService(http);
            var downloads = new DownloadService(http);
            Status = "Suche nach Updates …";
            Detail = "Die aktuelle Version wird sicher über HTTPS geladen.";
            var manifest = await manifests.FetchAsync<GameManifest>(config.GameManifestUrl, token);
            var updater = new UpdateService(installation, downloads);
            // Planning and applying run on the thread pool. Progress reaches the UI through the
            // dispatcher in CreateProgress.
            var plan = await Task.Run(() => updater.PlanAsync(manifest, progress, token), token);
            // On an automatic check with no installation, only the download size is shown and
            // nothing is written, so a first launch waits for the user to press Install.
            if (automatic && installation.ReadInstalled() is null)
            {
                Status = "Bereit für dein Abenteuer";
                Detail = $"Version {manifest.Version} · {FormatBytes(plan.DownloadBytes)} zum Installieren";
                Transfer = "Installation bereit";
            }
            else
            {
                // Checked again because the game may have been started while the plan was being
                // built.
                if (game.IsRunning(config.InstallDirectory)) throw new IOException("Das Spiel wurde während der Prüfung gestartet. Bitte zuerst beenden.");
                await Task.Run(() => updater.ApplyAsync(plan, progress, token), token);
                RefreshInstallation();
                Status = "Bereit für dein Abenteuer";
                Detail = plan.Changed.Count == 0 ? "Alle Spieldateien sind aktuell und geprüft." : $"{plan.Changed.Count} Dateien erfolgreich aktualisiert.";
                Transfer = "Auf dem neuesten Stand";
                Percent = 100;
                if (startAfter)
                {
                    game.Start(installation, config.GameArguments);
                    Status = "Telvavio wurde gestartet";
                    Detail = "Viel Spaß in Telvavio. Dein Abenteuer beginnt.";
                    // The shutdown is queued rather than run inline, so this return and the
                    // finally block finish first, and the launcher update check is skipped.
                    Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
                    return;
                }
            }
            try
            {
                launcherUpdate = await new LauncherUpdateService(manifests, downloads).CheckAsync(config.LauncherManifestUrl, token);
                UpdateText = launcherUpdate is null ? "" : "Launcher " + launcherUpdate.Version + " verfügbar  ↗";
                // An automatic launcher install happens only when an update exists, the game is
                // not being started, it was not tried before and the platform supports replacing
                // the launcher.
                installLauncherUpdate = launcherUpdate is not null && !startAfter && !launcherAutoUpdateTried && LauncherUpdateService.SupportsReplacement;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LauncherLog.Write("Launcher-Updateprüfung fehlgeschlagen", ex);
                Detail += " Launcher-Updateprüfung nicht erreichbar; siehe Protokoll.";
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation not caused by this operation's token is reported as a timeout.
            Status = token.IsCancellationRequested ? "Vorgang abgebrochen" : "Zeitüberschreitung";
            Detail = "Du kannst die Prüfung jederzeit erneut starten.";
            Transfer = "Pausiert";
        }
        catch (Exception ex)
        {
            Status = "Vorgang nicht abgeschlossen";
            Detail = ex.Message;
            Transfer = "Erneut versuchen";
            LauncherLog.Write("Spielupdate fehlgeschlagen", ex);
        }
        finally
        {
            // RefreshInstallation runs here so the label and version reflect whatever state the
            // failed or finished run left on disk.
            operation.Dispose(); operation = null; IsBusy = false; RefreshInstallation();
        }
        // Run after the finally block because InstallLauncherUpdateAsync refuses to start while
        // IsBusy is still true.
        if (installLauncherUpdate)
        {
            launcherAutoUpdateTried = true;
            Status = "Launcher wird aktualisiert …";
            await InstallLauncherUpdateAsync();
        }
    }

    /// <summary>
    /// The fetch is uncancellable. The listed failures, including a client disposed by Dispose, are
    /// logged and leave the current list unchanged.
    /// </summary>
    private async Task LoadPatchNotesAsync()
    {
        if (string.IsNullOrWhiteSpace(config.PatchNotesUrl)) return;
        try
        {
            SetPatchNotes((await new ManifestService(http).FetchAsync<PatchNotesDocument>(config.PatchNotesUrl, CancellationToken.None)).Releases);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            LauncherLog.Write("Patch Notes nicht erreichbar", ex);
        }
    }

    private void SetPatchNotes(IEnumerable<PatchNotesRelease> releases)
    {
        // The selection is kept by version across reloads. For example, if "1.3" was selected and
        // is still listed it stays selected; otherwise the first entry is chosen.
        var selected = SelectedPatchNotes?.Release.Version;
        PatchNotes = releases.Select(r => new PatchNotesEntry(r, IsNewerThanInstalled(r.Version))).ToList();
        SelectedPatchNotes = PatchNotes.FirstOrDefault(e => e.Release.Version == selected) ?? PatchNotes.FirstOrDefault();
    }

    /// <summary>
    /// Returns false when no ready installation exists. Versions compare numerically, so release
    /// "1.10.0" is newer than installed "1.2.0".
    /// </summary>
    private bool IsNewerThanInstalled(string release) => installedGameVersion is not null && Version.TryParse(installedGameVersion, out var installed) && Version.Parse(release) > installed;

    private IProgress<DownloadProgress> CreateProgress()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -100 lets the first report through. After that, download and checking
        // reports are throttled to one per 100 ms, while other phases always pass.
        long last = -100;
        return new CallbackProgress(p =>
        {
            var now = watch.ElapsedMilliseconds;
            if (now - last < 100 && p.Phase is "Herunterladen" or "Dateien prüfen") return;
            last = now;
            // Invoke is synchronous, so the reporting worker waits until the UI has shown each
            // accepted update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Status = p.Phase; Detail = p.File; Percent = p.Percent;
                Transfer = FormatBytes(p.CompletedBytes) + " / " + FormatBytes(p.TotalBytes) + (p.BytesPerSecond > 0 ? "  ·  " + FormatBytes((long)p.BytesPerSecond) + "/s" : "");
            });
        });
    }

    /// <summary>
    /// Used both by the button and by RunAsync's automatic path. On success the launcher shuts down
    /// so the prepared replacement can take over.
    /// </summary>
    private async Task InstallLauncherUpdateAsync()
    {
        if (launcherUpdate is null || IsBusy) return;
        IsBusy = true; operation = new();
        try
        {
            var manifests = new ManifestService(http);
            await new LauncherUpdateService(manifests, new DownloadService(http)).PrepareAndStartAsync(launcherUpdate, CreateProgress(), operation.Token);
            IsBusy = false; Application.Current.Shutdown();
        }
        catch (OperationCanceledException) { Status = "Launcher-Update abgebrochen"; }
        catch (Exception ex) { Status = "Launcher-Update fehlgeschlagen"; Detail = ex.Message; LauncherLog.Write(Status, ex); }
        finally { operation?.Dispose(); operation = null; IsBusy = false; }
    }

    private void OpenSettings()
    {
        var window = new SettingsWindow(config) { Owner = Application.Current.MainWindow };
        // A cancelled dialog changes nothing. After OK the new interval, folder and state are
        // applied and a fresh automatic check runs.
        if (window.ShowDialog() != true) return;
        timer.Interval = TimeSpan.FromMinutes(config.CheckIntervalMinutes);
        Changed(nameof(InstallDirectory));
        RefreshInstallation();
        _ = RunAsync(false, true);
    }

    private void RefreshInstallation()
    {
        try
        {
            var installation = new InstallationService(config.InstallDirectory);
            var manifest = installation.ReadInstalled();
            ready = manifest is not null && !File.Exists(installation.PendingPath) && File.Exists(Path.Combine(installation.Root, manifest.Executable));
            InstalledVersion = ready ? "VERSION " + manifest!.Version : "NICHT INSTALLIERT / PRÜFUNG NÖTIG";
            installedGameVersion = ready ? manifest!.Version : null;
            // The entries are rebuilt so the "new" marks follow the version that was just
            // detected.
            if (patchNotes.Count > 0) SetPatchNotes(patchNotes.Select(e => e.Release).ToList());
        }
        catch (Exception ex)
        {
            // Any failure reading the installation is treated as "not ready", so the primary
            // action installs or repairs instead of starting.
            ready = false; installedGameVersion = null; InstalledVersion = "PRÜFUNG NÖTIG";
            LauncherLog.Write("Installationsstatus ungültig", ex);
        }
        // ready has no notifying property, so the label is refreshed explicitly.
        Changed(nameof(PrimaryLabel));
    }

    private void RefreshCommands()
    {
        // DiscordCommand and LogsCommand are left out because they have no condition.
        PrimaryCommand.Refresh(); RepairCommand.Refresh(); CancelCommand.Refresh(); SettingsCommand.Refresh(); LauncherUpdateCommand.Refresh();
    }

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private static string FormatBytes(long bytes)
    {
        // Each unit applies from its own threshold, and smaller values stay in KB. For example,
        // 512 bytes shows "0.5 KB" and 5,242,880 bytes shows "5.0 MB", with the decimal separator
        // following the current culture.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1073741824.0:0.00} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / 1048576.0:0.0} MB";
        return $"{bytes / 1024.0:0.0} KB";
    }
    /// <summary>
    /// Cancelling lets a running operation end through its own handlers. A patch notes fetch in
    /// flight then fails on the disposed client and is logged.
    /// </summary>
    public void Dispose() { timer.Stop(); operation?.Cancel(); http.Dispose(); }
    public sealed record PatchNotesEntry(PatchNotesRelease Release, bool IsNew)
    {
        /// <summary>
        /// Adds the "NEU" mark when the release is newer than the installed version.
        /// </summary>
        public string Label => Release.Version + (IsNew ? "  ·  NEU" : "");
        public bool HasIntro => !string.IsNullOrEmpty(Release.Intro);
    }
    /// <summary>
    /// Unlike Progress&lt;T&gt;, this invokes the callback synchronously on the reporting thread,
    /// which is why the callback marshals to the dispatcher itself.
    /// </summary>
    private sealed class CallbackProgress(Action<DownloadProgress> callback) : IProgress<DownloadProgress> { public void Report(DownloadProgress value) => callback(value); }
}

/// <summary>
/// CanExecuteChanged is raised only through Refresh, so an owner must call Refresh whenever a
/// condition changes.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action execute = execute;
    private readonly Func<bool>? canExecute = canExecute;
    /// <summary>
    /// With no predicate the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => execute();
    public event EventHandler? CanExecuteChanged;
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
