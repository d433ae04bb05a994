using System.IO;
using System.Text.Json;
using RenneTec.Core.Models;

namespace RenneTec.Core.Services;

/// <summary>
/// The launcher's own state for one game folder: the installed manifest, the pending marker and
/// the lock, kept in StateDirectory inside the root so that staged files share its volume.
/// </summary>
public sealed class InstallationService(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    public string StateDirectory => Path.Combine(Root, ".rennetec");

    public string PendingPath => Path.Combine(StateDirectory, "pending");

    private string InstalledPath => Path.Combine(StateDirectory, "installed.json");

    /// <summary>
    /// A missing, unreadable or invalid record gives null, so the next check plans every file and
    /// a repair rewrites it; only IO and access errors are passed on.
    /// </summary>
    public GameManifest? ReadInstalled()
    {
        if (!File.Exists(InstalledPath))
            return null;
        try
        {
            var manifest = ManifestJson.Read<GameManifest>(File.ReadAllText(InstalledPath));
            ManifestService.Validate(manifest);
            return manifest;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writing ".new" then moving it over keeps the old record intact if writing fails.
    /// </summary>
    public void SaveInstalled(GameManifest manifest)
    {
        Directory.CreateDirectory(StateDirectory);
        File.WriteAllText(InstalledPath + ".new", JsonSerializer.Serialize(manifest, ManifestJson.Options));
        File.Move(InstalledPath + ".new", InstalledPath, overwrite: true);
    }

    public void MarkPending()
    {
        Directory.CreateDirectory(StateDirectory);
        File.WriteAllText(PendingPath, DateTimeOffset.Now.ToString("O"));
    }

    /// <summary>
    /// The lock file is opened without sharing, which the system refuses to a second opener in
    /// this or another process until the returned handle is disposed.
    /// </summary>
    public IDisposable AcquireLock()
    {
        var path = Path.Combine(StateDirectory, "lock");
        Directory.CreateDirectory(StateDirectory);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new IOException("Die Installation wird gerade von einem anderen Vorgang verwendet.", ex);
        }
    }
}
