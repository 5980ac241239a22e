namespace MeetingCopilot.Core;

/// <summary>
/// The transcript copy modes. The value is the string itself, and every unknown value normalises
/// to Off.
/// </summary>
public static class TranscriptCopyMode
{
    /// <summary>
    /// These strings are the values that get compared. Changing one makes its old value normalise
    /// to Off.
    /// </summary>
    public const string Off = "off";
    public const string SinceQuestion = "question";
    public const string Whole = "all";
    public const string SincePaste = "paste";

    public static readonly string[] All = [Off, SinceQuestion, Whole, SincePaste];

    /// <summary>
    /// The match is exact and case-sensitive, so "All" or null become Off.
    /// </summary>
    public static string Normalize(string mode) => mode is Off or SinceQuestion or Whole or SincePaste ? mode : Off;

    // The confirmation is about the shared clipboard, so it says how much went there, not which
    // mode produced it.
    public static string Confirmation(int lines) => $"Copied {lines} {(lines == 1 ? "line" : "lines")} to the clipboard";

    /// <summary>
    /// Unknown values fall through to the Off text, matching Normalize.
    /// </summary>
    public static string Label(string mode) => mode switch
    {
        SinceQuestion => "Since the last question",
        Whole => "Whole transcript",
        SincePaste => "Everything since my last paste",
        _ => "Off",
    };

    public static string Hint(string mode) => mode switch
    {
        SinceQuestion => "Copies everything since the previous question, up to and including the new one.",
        Whole => "Copies the whole transcript each time a new question is detected.",
        SincePaste => "Keeps the clipboard up to date with every new line, starting after the last time you pasted it.",
        _ => "Nothing is copied automatically.",
    };
}
