namespace MeetingCopilot.Core;

/// <summary>Canonical provider-agnostic token counts for one LLM call.</summary>
public sealed record TokenUsage(
    int Input,
    int Output,
    int CacheRead = 0,
    int CacheWrite = 0,
    int? Reasoning = null,
    int CacheWrite1h = 0)
{
    /// <summary>Sum of input and output tokens, used for budgets and telemetry.</summary>
    public int Total => checked(Input + Output);
}
