namespace RenneTec.Core.Models;

/// <summary>
/// The remote game manifest: version, download base and the file list.
/// </summary>
public sealed record GameManifest(
    int SchemaVersion,
    string Version,
    string BaseUrl,
    string Executable,
    List<ManifestFile> Files);

/// <summary>
/// The remote launcher manifest: version and the package to fetch.
/// </summary>
public sealed record LauncherManifest(
    int SchemaVersion,
    string Version,
    string Url,
    long Size,
    string Sha256);

/// <summary>
/// Progress of any long-running launcher operation (game zip, code update, …).
/// </summary>
public sealed record DownloadProgress(
    string Phase,
    string File,
    long CompletedBytes,
    long TotalBytes,
    double BytesPerSecond)
{
    /// <summary>
    /// Zero total yields 0 rather than dividing by zero; the clamp keeps overshoot or negative
    /// counts in 0..100, e.g. 150 of 100 bytes reads 100.
    /// </summary>
    public double Percent => TotalBytes == 0 ? 0 : Math.Clamp(100.0 * CompletedBytes / TotalBytes, 0, 100);
}

/// <summary>
/// The result of comparing a remote manifest against the local game folder:
/// what must be downloaded (file level delta) and what is stale.
/// </summary>
public sealed record UpdatePlan(
    GameManifest Manifest,
    List<ManifestFile> Changed,
    List<ManifestFile> Removed)
{
    /// <summary>
    /// Only changed files count toward the download; removed files add nothing. An empty change
    /// list gives 0.
    /// </summary>
    public long DownloadBytes => Changed.Sum(f => f.Size);
}
