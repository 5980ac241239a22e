namespace MeetingCopilot.Core;

/// <summary>
/// Remembers where the last copied span ended so consecutive questions can copy what lies between
/// them. When the transcript has shrunk below that mark, it falls back to the beginning rather than
/// copying an empty run.
/// </summary>
public sealed class TranscriptCopyTracker
{
    public int Start { get; private set; }

    // Independent of Start. 0 means nothing has been pasted yet (or the transcript was cleared).
    public int PasteStart { get; private set; }

    /// <summary>
    /// Blank lines are dropped and entries are trimmed, so indices count only non-empty lines and a
    /// CRLF "\r" is removed.
    /// </summary>
    public static string[] Lines(string transcript) =>
        transcript.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public void Reset()
    {
        Start = 0;
        PasteStart = 0;
    }

    /// <summary>
    /// Everything captured since the last paste, or null when there is nothing new.
    /// </summary>
    public (string Text, int Lines)? PayloadSincePaste(IReadOnlyList<string> lines)
    {
        // A mark outside the list resets to 0, so everything is copied.
        if (PasteStart > lines.Count || PasteStart < 0) PasteStart = 0;  // the transcript restarted
        var count = lines.Count - PasteStart;
        return count <= 0 ? null : (string.Join('\n', lines.Skip(PasteStart)), count);
    }

    /// <summary>
    /// Marks the lines up to <paramref name="end"/> as pasted. MAX rather than assignment, so the
    /// mark never moves backwards.
    /// </summary>
    public void MarkPasted(int end) => PasteStart = Math.Max(PasteStart, end);

    public (string Text, int Lines)? Payload(IReadOnlyList<string> lines, int questionIndex, string mode)
    {
        // An out-of-range question returns null and leaves Start unchanged.
        if (TranscriptCopyMode.Normalize(mode) == TranscriptCopyMode.Off || questionIndex < 0 || questionIndex >= lines.Count) return null;
        // When Start lies past the question, the transcript shrank, so copying restarts at 0.
        var start = Start <= questionIndex && Start >= 0 ? Start : 0;
        var first = mode == TranscriptCopyMode.Whole ? 0 : start;
        var count = questionIndex - first + 1;
        Start = questionIndex + 1;
        return (string.Join('\n', lines.Skip(first).Take(count)), count);
    }
}
