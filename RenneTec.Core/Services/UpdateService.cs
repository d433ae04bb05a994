/*
 * Compares an installation with a game manifest to build an update plan, then applies it.
 * PlanAsync hashes every listed file and collects those that don't match, plus previously
 * installed files the new manifest drops. ApplyAsync downloads the changed files into a staging
 * directory named by hash, checks free space first, and copies each one into the installation. It
 * then deletes removed files that still match their recorded hash and saves the manifest as
 * installed. The pending file is deleted only after that save, and both methods revalidate the
 * manifest.
 */
using System.Diagnostics;
using System.IO;
using RenneTec.Core.Models;
using RenneTec.Core.Utilities;

namespace RenneTec.Core.Services;

public sealed class UpdateService(InstallationService installation, DownloadService downloads)
{
    public async Task<UpdatePlan> PlanAsync(
        GameManifest manifest,
        IProgress<DownloadProgress>? progress,
        CancellationToken token
    )
    {
        ManifestService.Validate(manifest);
        var changed = new List<ManifestFile>();
        long done = 0;
        // This total is used only for progress. Validate has already checked that the sum fits in
        // a long.
        var total = manifest.Files.Sum(f => f.Size);
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new DownloadProgress("Dateien prüfen", file.Path, done, total, 0));
            var target = SafePaths.Resolve(installation.Root, file.Path);
            // Files for which MatchesAsync returns false go into the download list.
            if (!await HashService.MatchesAsync(target, file, token))
                changed.Add(file);
            done += file.Size;
        }
        var paths = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Previously recorded files not in the new manifest, compared case-insensitively, are
        // queued for removal. With no installed record, the list is empty.
        var removed = installation.ReadInstalled()?.Files.Where(f => !paths.Contains(f.Path)).ToList() ?? [];
        return new UpdatePlan(manifest, changed, removed);
    }

    public async Task ApplyAsync(
        UpdatePlan plan,
        IProgress<DownloadProgress>? progress,
        CancellationToken token
    )
    {
        ManifestService.Validate(plan.Manifest);
        var stage = Path.Combine(installation.StateDirectory, "staging");
        SafePaths.RejectLinks(stage);
        Directory.CreateDirectory(stage);
        var needed = plan.DownloadBytes;
        var free = new DriveInfo(Path.GetPathRoot(installation.Root)!).AvailableFreeSpace;
        // The check needs twice the download size plus 64 MiB, because the staged copy and the
        // installed copy coexist. For example, a 500 MiB download needs 1064 MiB free.
        if (free < checked(needed * 2 + 64L * 1024 * 1024))
            throw new IOException("Nicht genügend freier Speicher für Download und sichere Installation.");
        long done = 0;
        var watch = Stopwatch.StartNew();
        foreach (var file in plan.Changed)
        {
            token.ThrowIfCancellationRequested();
            // Staged files are named by lowercase hash, so the install loop finds each one again
            // from the manifest entry alone.
            var temp = SafePaths.Resolve(stage, file.Sha256.ToLowerInvariant());
            await downloads.DownloadAsync(
                SafePaths.FileUrl(plan.Manifest.BaseUrl, file.Path),
                temp,
                file,
                bytes =>
                    progress?.Report(
                        new DownloadProgress(
                            "Herunterladen",
                            file.Path,
                            done + bytes,
                            needed,
                            (done + bytes) / Math.Max(0.1, watch.Elapsed.TotalSeconds)
                        )
                    ),
                token
            );
            done += file.Size;
        }
        // This is the last cancellation point. After MarkPending, the install loop doesn't check
        // the token.
        token.ThrowIfCancellationRequested();
        installation.MarkPending();
        foreach (var file in plan.Changed)
        {
            progress?.Report(new DownloadProgress("Installieren", file.Path, done, needed, 0));
            var target = SafePaths.Resolve(installation.Root, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var source = SafePaths.Resolve(stage, file.Sha256.ToLowerInvariant());
            // The staged file is copied rather than moved, so it survives for any other entry with
            // the same hash. The copy then replaces the target with overwrite.
            var commit = Path.Combine(stage, Guid.NewGuid().ToString("N") + ".commit");
            try
            {
                File.Copy(source, commit);
                File.Move(commit, target, true);
            }
            finally
            {
                // Removes a leftover commit copy when the copy or the move failed.
                if (File.Exists(commit))
                    File.Delete(commit);
            }
        }
        foreach (var file in plan.Removed)
        {
            var target = SafePaths.Resolve(installation.Root, file.Path);
            // Only files whose content still matches the recorded hash are deleted, so local edits
            // are kept. default means this cleanup can't be cancelled.
            if (await HashService.MatchesAsync(target, file, default))
                File.Delete(target);
        }
        installation.SaveInstalled(plan.Manifest);
        SafePaths.RejectLinks(installation.PendingPath);
        File.Delete(installation.PendingPath);
        // The update is already recorded at this point, so a staged file that can't be deleted is
        // ignored.
        foreach (var file in plan.Changed)
        {
            var temp = SafePaths.Resolve(stage, file.Sha256.ToLowerInvariant());
            try { File.Delete(temp); } catch (IOException) { }
        }
        progress?.Report(
            new DownloadProgress("Aktuell", "Alle Spieldateien sind geprüft.", needed, needed, 0)
        );
    }
}
