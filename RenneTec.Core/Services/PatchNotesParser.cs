/*
 * Turns a small Markdown patch-notes format into one release. The format is a "# version · title"
 * header, a yyyy-MM-dd date line, optional intro text, then "## " sections holding "- " bullets. A
 * single pass reads each non-blank line according to the state so far: whether the version, the
 * date and a current section are set. Errors report the 1-based line number. The result is checked
 * with the same validation as downloaded patch notes.
 */
using System.IO;
using System.Text.RegularExpressions;
using RenneTec.Core.Models;

namespace RenneTec.Core.Services;

public static partial class PatchNotesParser
{
    public static PatchNotesRelease Parse(string markdown)
    {
        // Converts CRLF to LF, so the split also works on Windows text.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        string? version = null, title = null, date = null;
        var intro = new List<string>();
        var sections = new List<PatchNotesSection>();
        PatchNotesSection? current = null;
        for (var index = 0; index < lines.Length; index++)
        {
            // Lines are trimmed, so indented headings and bullets are accepted. Blank lines are
            // skipped anywhere.
            var line = lines[index].Trim();
            var number = index + 1;
            if (line.Length == 0)
                continue;
            if (version is null)
            {
                // Accepts three or four numeric parts followed by the " · " separator. For
                // example, "# 1.4.2 · Winter" gives version "1.4.2" and title "Winter".
                var header = HeaderPattern().Match(line);
                if (!header.Success)
                    throw Error(
                        number,
                        "erwartet \"# <Version> · <Titel>\""
                    );
                version = header.Groups[1].Value;
                title = header.Groups[2].Value.Trim();
            }
            else if (date is null)
            {
                if (!DateOnly.TryParseExact(line, "yyyy-MM-dd", out _))
                    throw Error(
                        number,
                        "erwartet Datum im Format yyyy-MM-dd"
                    );
                date = line;
            }
            else if (line.StartsWith("## "))
            {
                var heading = line[3..].Trim();
                // A section named "Intern" in any casing fails the parse, so it must be removed
                // before publishing.
                if (heading.Equals("Intern", StringComparison.OrdinalIgnoreCase))
                    throw Error(number, "Abschnitt \"Intern\" wird nicht veröffentlicht");
                // Bullets below are appended through current, so Items must start as a mutable
                // empty list.
                current = new PatchNotesSection(heading, []);
                sections.Add(current);
            }
            else if (line.StartsWith('#'))
            {
                // Reached for any other '#' line after the header, such as "### x" or "#x". The
                // "## " branch above runs first, so section headings never get here.
                throw Error(number, "nur \"#\" für den Titel und \"##\" für Abschnitte erlaubt");
            }
            else if (line.StartsWith("- "))
            {
                if (current is null)
                    throw Error(number, "Stichpunkt vor dem ersten Abschnitt");
                current.Items.Add(line[2..].Trim());
            }
            else if (current is null)
            {
                // Plain text before the first section is collected as intro and later joined with
                // single spaces.
                intro.Add(line);
            }
            else
            {
                throw Error(number, "Text in einem Abschnitt muss mit \"- \" beginnen");
            }
        }
        // Empty input, or a header with no date line, ends here.
        if (version is null || date is null)
            throw new InvalidDataException("Patch Notes ohne Titel oder Datum.");
        var release = new PatchNotesRelease(
            version,
            date,
            title,
            string.Join(' ', intro),
            sections
        );
        // The release is wrapped in a schema-1 document to reuse the length, count and
        // control-character rules from ManifestService.
        ManifestService.Validate(new PatchNotesDocument(1, [release]));
        return release;
    }

    private static InvalidDataException Error(int line, string message) =>
        new($"Patch Notes Zeile {line}: {message}.");

    [GeneratedRegex(@"^# (\d+\.\d+\.\d+(?:\.\d+)?) · (.+)$")]
    private static partial Regex HeaderPattern();
}
