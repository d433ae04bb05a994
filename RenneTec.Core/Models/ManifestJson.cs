/*
 * Keeps one shared set of web-default JSON options and a generic reader that throws
 * InvalidDataException when the JSON deserializes to null.
 */
using System.Text.Json;

namespace RenneTec.Core.Models;

// Shared JSON serializer options for every manifest/patch-notes document.
public static class ManifestJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// A JSON "null" document yields null here, which the coalesce turns into an exception.
    /// </summary>
    public static T Read<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options)
           ?? throw new InvalidDataException("Leeres JSON-Dokument.");
}
