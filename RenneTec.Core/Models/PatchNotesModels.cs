using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneTec.Core.Models;

// Data models for the manifest and patch notes JSON documents.

/// <summary>One changelog section with its bullet items.</summary>
public sealed record PatchNotesSection(string Heading, List<string> Items);

/// <summary>
/// A single release entry with its intro text and sections.
/// </summary>
public sealed record PatchNotesRelease(
    string Version,
    string Date,
    string Title,
    string Intro,
    List<PatchNotesSection> Sections);

/// <summary>
/// The full patch-notes document.
/// </summary>
public sealed record PatchNotesDocument(
    int SchemaVersion,
    List<PatchNotesRelease> Releases);
