/*
 * Updates the launcher across two processes. The running launcher checks the manifest, downloads
 * the new executable into a fresh folder, and confirms its file version. It then starts that
 * executable with --apply-update, its own process id, its own path and the expected hash. The new
 * executable runs ApplyReplacementAsync, which rechecks its hash and waits for the old launcher to
 * exit. It then swaps the executable in, keeps a .previous backup and restarts the launcher,
 * restoring the backup if the restart fails.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

using RenneTec.Config;
using RenneTec.Core.Models;
using RenneTec.Core.Services;
using RenneTec.Core.Utilities;

namespace RenneTec.Services;

/// <summary>Installs replacement launcher binaries through a verified, detached helper process.</summary>
public sealed class LauncherUpdateService(ManifestService manifests, DownloadService downloads)
{
    public static Version CurrentVersion => typeof(LauncherUpdateService).Assembly.GetName().Version ?? new(1, 0, 0);

    /// <summary>True only after the managed .NET host is packaged as a single executable that can replace itself.</summary>
    public static bool SupportsReplacement => !File.Exists(Path.Combine(AppContext.BaseDirectory, "RenneTec.dll"));

    public async Task<LauncherManifest?> CheckAsync(string url, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var manifest = await manifests.FetchAsync<LauncherManifest>(url, token);
        // A manifest version that Version cannot parse throws here rather than counting as older.
        return new Version(manifest.Version) > CurrentVersion ? manifest : null;
    }

    public async Task PrepareAndStartAsync(LauncherManifest manifest, IProgress<DownloadProgress> progress, CancellationToken token)
    {
        if (!SupportsReplacement)
        {
            throw new InvalidOperationException("Launcher-Selbstupdates benötigen den veröffentlichten Single-File-Build.");
        }

        ManifestService.Validate(manifest);
        string folder = Path.Combine(LauncherConfig.DataDirectory, "LauncherUpdates", Guid.NewGuid().ToString("N"));
        string candidate = Path.Combine(folder, "RenneTec.exe");
        var file = new ManifestFile("RenneTec.exe", manifest.Size, manifest.Sha256);
        await downloads.DownloadAsync(SafePaths.Https(manifest.Url), candidate, file, bytes => progress.Report(new DownloadProgress("Launcher herunterladen", "RenneTec.exe", bytes, manifest.Size, 0)), token);
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(candidate).FileVersion, out Version? reported) || Normalize(reported) != Normalize(new Version(manifest.Version)))
        {
            throw new InvalidDataException("Die EXE-Version stimmt nicht mit dem Launcher-Manifest überein.");
        }

        var start = new ProcessStartInfo(candidate) { UseShellExecute = false, WorkingDirectory = folder };
        // The order must match ApplyReplacementAsync: args[1] is the process id, args[2] the path
        // to replace, and args[3] the hash the helper checks against its own file.
        foreach (string arg in new[] { "--apply-update", Environment.ProcessId.ToString(), Environment.ProcessPath!, manifest.Sha256 })
        {
            start.ArgumentList.Add(arg);
        }

        // Only the handle is disposed; the helper keeps running and waits for this process to
        // exit.
        using var process = Process.Start(start) ?? throw new IOException("Update-Helfer konnte nicht gestartet werden.");
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public static async Task ApplyReplacementAsync(string[] args)
    {
        // args[0] is the --apply-update flag and is not re-checked here.
        if (args.Length != 4 || !int.TryParse(args[1], out int pid))
        {
            throw new ArgumentException("Ungültige Update-Argumente.");
        }

        string source = Environment.ProcessPath!;
        string target = Path.GetFullPath(args[2]);
        SafePaths.RejectLinks(target);
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || source.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Ungültiges Launcher-Ziel.");
        }

        string sourceHash = await HashService.ComputeAsync(source);
        if (!string.Equals(sourceHash, args[3], StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Launcher-Prüfsumme hat sich geändert.");
        }

        try
        {
            // GetProcessById throws ArgumentException when the id no longer exists, which is taken
            // to mean the launcher has already exited. A mismatch error, or the 60-second wait
            // running out, propagates before any file is changed.
            using var parent = Process.GetProcessById(pid);
            if (!parent.HasExited && !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Update-Ziel passt nicht zum laufenden Launcher.");
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        string backup = target + ".previous";
        string temporary = target + ".new";
        SafePaths.RejectLinks(backup);
        SafePaths.RejectLinks(temporary);
        // The copy is staged beside the target so File.Replace can swap it in and move the old
        // file to the backup name.
        File.Copy(source, temporary, overwrite: true);
        // Up to 20 attempts, 500 ms apart, cover the old executable still being locked; the
        // IOException from the last attempt propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Replace(temporary, target, backup, ignoreMetadataErrors: true);
                break;
            }
            catch (IOException) when (attempt < 19)
            {
                await Task.Delay(500);
            }
        }

        // If the new launcher cannot be started, the previous executable is copied back before the
        // error is rethrown.
        try
        {
            var start = new ProcessStartInfo(target)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target)!
            };
            using var process = Process.Start(start) ?? throw new IOException("Neustart fehlgeschlagen.");
            LauncherLog.Write("Launcher-Update installiert. Vorherige EXE: " + backup);
        }
        catch
        {
            File.Copy(backup, target, overwrite: true);
            throw;
        }
    }
}
