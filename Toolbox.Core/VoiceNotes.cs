/*
 * Removes the sample marker from a transcript, splits it into sentences with a regex, and writes
 * each sentence as a Markdown bullet. For the "bug-interview" id, sentences are sorted under "What
 * happened" or "Expected" by the Expected test; any other id gets one flat "Margin notes" list.
 * IsSynthetic flags a transcript that is blank or carries the marker in any case.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>Turns a memo transcript into a Markdown draft for margin-notes or bug-interview.</summary>
public static partial class VoiceNotes
{
    /// <summary>The marker that the shipped sample transcripts carry.</summary>
    public const string SyntheticMarker = "[synthetic sample]";

    public static bool IsSynthetic(string transcript) =>
        transcript.Trim().Length == 0 || transcript.Contains(SyntheticMarker, StringComparison.OrdinalIgnoreCase);

    public static string Draft(string id, string transcript)
    {
        // Each match runs up to the next terminator and keeps any run of them, and a newline also
        // ends a sentence. For example, "It froze!! Why" gives "It froze!!" and " Why", which
        // trims to "Why". Blank matches are dropped.
        string[] sentences = [.. Sentence().Matches(transcript.Replace(SyntheticMarker, "")).Select(match => match.Value.Trim())
            .Where(sentence => sentence.Length > 0)];
        var text = new StringBuilder();
        if (id == "bug-interview")
        {
            text.AppendLine("# Bug report").AppendLine().AppendLine("## What happened");
            foreach (var sentence in sentences.Where(sentence => !Expected(sentence)))
            {
                text.AppendLine("- " + sentence);
            }
            text.AppendLine().AppendLine("## Expected");
            foreach (var sentence in sentences.Where(Expected))
            {
                text.AppendLine("- " + sentence);
            }
        }
        else
        {
            text.AppendLine("# Margin notes").AppendLine();
            foreach (var sentence in sentences)
            {
                text.AppendLine("- " + sentence);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// This is a plain substring test, so any word containing "expect" or "should" moves the
    /// sentence to the Expected list.
    /// </summary>
    private static bool Expected(string sentence) =>
        sentence.Contains("expect", StringComparison.OrdinalIgnoreCase) || sentence.Contains("should", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"[^.!?\n]+[.!?]*")]
    private static partial Regex Sentence();
}
