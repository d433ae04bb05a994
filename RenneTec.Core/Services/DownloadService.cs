using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using RenneTec.Core.Models;

namespace RenneTec.Core.Services;

public sealed class DownloadService(HttpClient http)
{
    /// <summary>
    /// Streams the body into target while hashing it; a body of another size or hash, a failed
    /// request or a cancellation leaves no file at target.
    /// </summary>
    public async Task DownloadAsync(
        string url,
        string target,
        ManifestFile file,
        Action<long> progress,
        CancellationToken token
    )
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                received += read;
                // A body longer than the manifest says is stopped here rather than written out.
                if (received > file.Size)
                    break;
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress(received);
            }
            if (
                received != file.Size
                || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), file.Sha256, StringComparison.OrdinalIgnoreCase)
            )
                throw new InvalidDataException($"Download von {file.Path} ist unvollständig oder beschädigt.");
        }
        catch
        {
            File.Delete(target);
            throw;
        }
    }
}
