// The user-facing strings that the tool pages share, kept in one place.
namespace Cynofen.Toolbox.Resources;

internal static class ToolboxModuleResources
{
    internal const string MemoryCopied = "Memory check results copied.";
    /// <summary>
    /// Each line pairs a day name with a number after a pipe. Lines are split by "\n", not
    /// Environment.NewLine.
    /// </summary>
    internal const string ReadingSampleDays = "Monday | 0\nTuesday | 30\nWednesday | 80\nThursday | 80";
    internal const string ReadingScheduleHeading = "Schedule";
    internal const string RewindHeard = "Last heard";
    internal const string RewindRecall = "Recall";
    internal const string RewindFull = "Full recap";
    internal const string RewindRecap = "Recap ready.";
    internal const string RewindSampleName = "Sample session";
    internal const string RewindSessionSaved = "Session saved.";
    internal const string RewindSessionDeleted = "Session deleted.";
    internal const string RewindCopied = "Recap copied.";
    /// <summary>
    /// Meant for a key outside the practice's supported set; the text suggests letters, digits or
    /// function keys with modifiers.
    /// </summary>
    internal const string ShortcutUnsupported = "That key isn't part of this practice. Try a letter, digit or function key with modifiers.";
}
