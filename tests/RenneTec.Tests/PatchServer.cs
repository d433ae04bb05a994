using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenneTec.Core.Models;

namespace RenneTec.Tests;

/// <summary>
/// Answers https requests from memory, as the patch server would, and publishes game manifests
/// with their files under BaseUrl.
/// </summary>
public sealed class PatchServer : HttpMessageHandler
{
    public const string BaseUrl = "https://patch.test/game/";
    public const string ManifestUrl = "https://patch.test/manifests/game.json";

    public Dictionary<string, byte[]> Files { get; } = [];

    /// <summary>
    /// Passing false keeps the shared handler alive when a client is disposed, so one server serves
    /// many clients.
    /// </summary>
    public HttpClient Client() => new(this, false);

    public void Serve(string url, string text) => Files[url] = Encoding.UTF8.GetBytes(text);

    public void Serve(string url, object document) => Serve(url, JsonSerializer.Serialize(document, ManifestJson.Options));

    /// <summary>Serves each file and a manifest that lists them, with Telvavio.exe as executable.</summary>
    public GameManifest Publish(string version, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
            Serve(BaseUrl + path, text);
        // Every manifest names Telvavio.exe as executable, so each Publish must include that file
        // to be accepted.
        var manifest = new GameManifest(1, version, BaseUrl, "Telvavio.exe", files.Select(f => Entry(f.Path, f.Text)).ToList());
        Serve(ManifestUrl, manifest);
        return manifest;
    }

    public static ManifestFile Entry(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Size counts UTF-8 bytes, not characters: "Eishöhle" is 8 characters but 9 bytes.
        return new ManifestFile(path, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only https URLs are answered, and lookup uses AbsoluteUri, so served URLs must already
        // be in that form.
        return Task.FromResult(request.RequestUri!.Scheme == "https" && Files.TryGetValue(request.RequestUri.AbsoluteUri, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
