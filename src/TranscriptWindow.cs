using System.Text.RegularExpressions;

namespace MeetingCopilot.Core;

/// <summary>
/// Selects the bounded live-transcript context. Text longer than MaxChars is cut at a multiple of
/// StepChars, moved forward to the next sentence or whitespace boundary and prefixed with Marker.
/// Head is the length of the leading part of the context that stays stable as the transcript grows,
/// or 0 when that is shorter than HeadMinChars.
/// </summary>
public static class TranscriptWindow
{
    /// <summary>
    /// MinChars is MaxChars minus StepChars. The cut leaves between 8,000 and 12,000 characters
    /// before the boundary shift.
    /// </summary>
    public const int MaxChars = 12_000, MinChars = 8_000, StepChars = 4_000, HeadMinChars = 2_000;
    public const int BoundarySearchChars = 400;
    public const string Marker = "…";

    /// <summary>
    /// Every UTF-16 code unit is scanned once at type initialisation, so the regexes and Trim agree
    /// on what counts as whitespace.
    /// </summary>
    static readonly string Spaces = "[" + string.Concat(
        Enumerable.Range(0, 65_536).Select(n => (char)n).Where(Space)) + "]+";
    static readonly Regex Sentence = new(@"[.!?…][""')\]]*" + Spaces, RegexOptions.Compiled);
    static readonly Regex Whitespace = new(Spaces, RegexOptions.Compiled);

    static bool Space(char c) => c is ' ' or '\t' or '\n' or '\r' or '\f' or '\v'
        or '\u00A0' or '\u1680' or '\u2000' or > '\u2000' and < '\u200B'
        or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';

    static string Trim(string value, bool end = true)
    {
        var start = 0;
        var stop = value.Length;
        while (start < stop && Space(value[start])) start++;
        while (end && stop > start && Space(value[stop - 1])) stop--;
        return value[start..stop];
    }

    /// <summary>
    /// Only BoundarySearchChars after the cut are searched. The preference is: end of a sentence,
    /// then the cut itself if it already follows whitespace, then after the first whitespace run.
    /// </summary>
    static int Start(string trimmed, int cut)
    {
        var candidate = trimmed[cut..Math.Min(trimmed.Length, cut + BoundarySearchChars)];
        var start = -1;
        var sentence = Sentence.Match(candidate);
        if (sentence.Success) start = cut + sentence.Index + sentence.Length;
        else if (cut > 0 && Space(trimmed[cut - 1])) start = cut;
        else if (Whitespace.Match(candidate) is { Success: true } space)
            start = cut + space.Index + space.Length;
        // No punctuation: bound overlong text instead of dropping all freshest context.
        return start >= 0 && start < trimmed.Length ? start : cut;
    }

    public static (string Context, int Head) Window(string text)
    {
        var trimmed = Trim(text);
        var cut = trimmed.Length <= MaxChars ? 0
            : (trimmed.Length - MaxChars + StepChars - 1) / StepChars * StepChars;
        var kept = cut > 0 ? trimmed[Start(trimmed, cut)..] : trimmed;
        var tail = Trim(kept, false);
        // Counts everything dropped from the front, including the boundary shift and leading
        // whitespace.
        var removed = trimmed.Length - tail.Length;
        var prefix = cut > 0 ? Marker + " " : "";

        // Keep the tail start monotonic so a longer transcript retains a larger verbatim head.
        var anchor = Math.Max(0, trimmed.Length - BoundarySearchChars) / StepChars * StepChars;
        var headEnd = anchor > removed ? Start(trimmed, anchor) : 0;
        var missing = headEnd > removed && headEnd < trimmed.Length
            ? prefix.Length + headEnd - removed : 0;
        var head = missing >= HeadMinChars ? missing : 0;
        return (prefix + tail, head);
    }
}
