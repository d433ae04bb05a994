/*
 * Downloads JSON manifests over HTTPS and validates game, launcher and patch-notes documents
 * before handing them on. FetchAsync streams the response into memory under a 45-second limit and
 * a 16 MiB cap, deserializes it, and then runs the matching Validate overload. Other payload types
 * are returned without checks. The Validate overloads are public and static, so the patch-notes
 * parser and the update service reuse the same rules. Each check throws InvalidDataException at
 * the first violation.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using RenneTec.Core.Models;
using RenneTec.Core.Utilities;

namespace RenneTec.Core.Services;

public sealed partial class ManifestService(HttpClient http)
{
    /// <summary>
    /// Upper bound on releases in one patch-notes document, enforced by Validate.
    /// </summary>
    public const int MaxPatchNotesReleases = 20;

    public async Task<T> FetchAsync<T>(string url, CancellationToken token)
    {
        // A linked source ends the request on either the caller's cancellation or the 45-second
        // limit, and covers both the headers and the body reads.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed and
        // size-capped below instead of being buffered in full by HttpClient.
        using var response = await http.GetAsync(
            SafePaths.Https(url),
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token
        );
        response.EnsureSuccessStatusCode();
        // This is only an early exit. A missing Content-Length compares as false, and a wrong one
        // is still caught by the byte count in the loop.
        if (response.Content.Headers.ContentLength > 16 * 1024 * 1024)
            throw new InvalidDataException("Manifest ist zu groß.");

        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The check runs before the write, so the buffer never grows past 16 MiB. For example,
            // 10 bytes under the cap plus a 64 KiB chunk throws.
            if (output.Length + read > 16 * 1024 * 1024)
                throw new InvalidDataException("Manifest ist zu groß.");
            output.Write(buffer, 0, read);
        }

        var item = ManifestJson.Read<T>(Encoding.UTF8.GetString(output.ToArray()));
        // The type tests pick the Validate overload to run. A T that is none of these three types
        // is returned unchecked.
        if (item is GameManifest manifest)
            Validate(manifest);
        if (item is LauncherManifest launcher)
            Validate(launcher);
        if (item is PatchNotesDocument document)
            Validate(document);
        return item;
    }

    public static void Validate(PatchNotesDocument document)
    {
        // Only schema version 1 is accepted. A null or oversized release list fails before any
        // release is examined.
        if (
            document.SchemaVersion != 1
            || document.Releases is null
            || document.Releases.Count > MaxPatchNotesReleases
        )
            throw new InvalidDataException(
                "Ungültige Patch Notes oder nicht unterstützte Version."
            );
        var versions = new HashSet<string>();
        foreach (var release in document.Releases)
        {
            // The null check short-circuits before the version is read. Duplicates are found by
            // exact string, so "1.0" and "1.0.0" both pass even though they name the same version.
            if (
                release is null
                || !Version.TryParse(release.Version, out _)
                || !versions.Add(release.Version)
            )
                throw new InvalidDataException("Ungültige oder doppelte Version in den Patch Notes.");
            // The format is exact, so single-digit months or days fail.
            if (!DateOnly.TryParseExact(release.Date, "yyyy-MM-dd", out _))
                throw new InvalidDataException(
                    $"Ungültiges Datum in den Patch Notes {release.Version}."
                );
            Text(release.Title, 1, 120);
            // Intro is optional: null is treated as empty, which is allowed because its minimum
            // length is 0.
            Text(release.Intro ?? "", 0, 2000);
            // The pattern rejects a null list as well as counts outside 1 to 12.
            if (release.Sections is not { Count: > 0 and <= 12 })
                throw new InvalidDataException(
                    $"Patch Notes {release.Version} ohne Abschnitte."
                );
            foreach (var section in release.Sections)
            {
                if (section is null)
                    throw new InvalidDataException("Leerer Abschnitt in den Patch Notes.");
                Text(section.Heading, 1, 60);
                if (section.Items is not { Count: > 0 and <= 200 })
                    throw new InvalidDataException(
                        $"Abschnitt {section.Heading} ist leer oder zu lang."
                    );
                // A null item also fails here, because Text rejects null.
                foreach (var item in section.Items)
                    Text(item, 1, 500);
            }
        }
    }

    /// <summary>
    /// Throws on null, on a length outside [min, max], or on any control character. That includes
    /// newline and tab, so every text field must be a single line.
    /// </summary>
    private static void Text(string? value, int min, int max)
    {
        if (
            value is null
            || value.Length < min
            || value.Length > max
            || value.Any(char.IsControl)
        )
            throw new InvalidDataException("Ungültiger Text in den Patch Notes.");
    }

    public static void Validate(GameManifest manifest)
    {
        // Needs schema 1, a parseable version, and between 1 and 100,000 file entries.
        if (
            manifest.SchemaVersion != 1
            || !Version.TryParse(manifest.Version, out _)
            || manifest.Files is not { Count: > 0 and <= 100_000 }
        )
            throw new InvalidDataException("Ungültiges Spielmanifest oder nicht unterstützte Version.");
        SafePaths.FileUrl(manifest.BaseUrl, manifest.Executable);
        // The set is case-insensitive, so "Data/a.pak" and "data/A.pak" count as a duplicate.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            if (file is null)
                throw new InvalidDataException("Leerer Dateieintrag.");
            SafePaths.Validate(file.Path);
            ValidateHash(file.Size, file.Sha256);
            // checked makes a total past long.MaxValue throw OverflowException instead of wrapping
            // negative.
            total = checked(total + file.Size);
            if (!paths.Add(file.Path))
                throw new InvalidDataException("Doppelter Dateipfad im Manifest.");
        }
        // Each path's prefixes at '/' boundaries must not also be listed as files. For example,
        // "maps/a.dat" walks to "maps", and fails if "maps" is itself an entry, because it would
        // have to be both a file and a directory.
        foreach (var path in paths)
        {
            var parent = path;
            while (parent.Contains('/'))
            {
                parent = parent[..parent.LastIndexOf('/')];
                if (paths.Contains(parent))
                    throw new InvalidDataException(
                        "Datei-/Verzeichniskonflikt im Manifest."
                    );
            }
        }
        // The executable has to be one of the listed files, matched case-insensitively, and must
        // end in ".exe".
        if (!paths.Contains(manifest.Executable) || !manifest.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Spiel-EXE fehlt im Manifest.");
    }

    public static void Validate(LauncherManifest manifest)
    {
        if (manifest.SchemaVersion != 1 || !Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("Ungültige Launcher-Version.");
        SafePaths.Https(manifest.Url);
        ValidateHash(manifest.Size, manifest.Sha256);
        // ValidateHash accepts size 0, so the launcher package rejects an empty file separately.
        if (manifest.Size == 0)
            throw new InvalidDataException("Leeres Launcher-Paket.");
    }

    private static void ValidateHash(long size, string hash)
    {
        // The null check comes before the regex. Sizes must not be negative, and hashes are
        // hexadecimal in either case.
        if (size < 0 || hash is null || !Sha256Pattern().IsMatch(hash))
            throw new InvalidDataException("Ungültige Dateigröße oder SHA-256-Prüfsumme.");
    }

    /// <summary>
    /// The anchors stop a longer string from matching just because it contains 64 hex characters.
    /// </summary>
    [GeneratedRegex("^[a-fA-F0-9]{64}$")]
    private static partial Regex Sha256Pattern();
}
