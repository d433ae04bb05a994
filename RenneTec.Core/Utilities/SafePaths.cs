using System.IO;

namespace RenneTec.Core.Utilities;

// Checks for every URL and path that comes from settings or a manifest before it is used.
public static class SafePaths
{
    /// <summary>
    /// Characters Windows does not allow in a file name, besides the control characters.
    /// </summary>
    private const string InvalidNameCharacters = "<>:\"/\\|?*";

    /// <summary>
    /// Only absolute https URLs with a host pass; the URL is returned unchanged.
    /// </summary>
    public static string Https(string? url)
    {
        if (
            !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host)
        )
            throw new InvalidDataException($"Ungültige Adresse \"{url}\": nur absolute HTTPS-Adressen sind erlaubt.");
        return url!;
    }

    /// <summary>
    /// A manifest path is relative with '/' separators; an empty segment also rejects a leading
    /// '/', and ':' rejects drive paths such as "C:/game.exe".
    /// </summary>
    public static void Validate(string? path)
    {
        if (
            string.IsNullOrEmpty(path)
            || path.Split('/').Any(segment =>
                segment is "" or "." or ".."
                || segment.Any(c => char.IsControl(c) || InvalidNameCharacters.Contains(c))
            )
        )
            throw new InvalidDataException($"Ungültiger Dateipfad im Manifest: {path}");
    }

    public static string Resolve(string root, string path)
    {
        Validate(path);
        var full = Path.GetFullPath(Path.Combine(root, path));
        // The trailing separator stops a sibling folder such as "Game2" from passing for "Game".
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Dateipfad liegt außerhalb des Installationsordners: {path}");
        return full;
    }

    /// <summary>
    /// Each segment is escaped, so "data/my file.pak" under "https://host/game/" becomes
    /// "https://host/game/data/my%20file.pak".
    /// </summary>
    public static string FileUrl(string? baseUrl, string? path)
    {
        Validate(path);
        return Https(baseUrl).TrimEnd('/') + "/" + string.Join('/', path!.Split('/').Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Walks from the path up to its root; parts that do not exist yet have no link target and
    /// pass.
    /// </summary>
    public static void RejectLinks(string path)
    {
        for (var info = new DirectoryInfo(Path.GetFullPath(path)); info is not null; info = info.Parent)
        {
            if (info.LinkTarget is not null)
                throw new IOException($"Verknüpfte Ordner oder Dateien sind nicht erlaubt: {info.FullName}");
        }
    }
}
