/*
 * Describes one game file by relative path, byte size and SHA-256 digest.
 */
namespace RenneTec.Core.Models;

public sealed record ManifestFile(string Path, long Size, string Sha256);
