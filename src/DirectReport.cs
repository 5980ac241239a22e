using System.Text.Json.Serialization;

namespace MeetingCopilot.Core;

/// The direct-chat success envelope's billing report. Status
/// provisionalAccepted + null Consumed means recoveryShapeUnknown — report before
/// use, no corrective spend. Mirrors Sources/MeetingCopilot/BillingReport.swift.
public sealed record DirectReport(
    string Id, string Status, int? Consumed = null,
    int? InputTokens = null, int? OutputTokens = null,
    string? ProviderRequestId = null, int? FailureStatus = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CacheReadTokens = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CacheWriteTokens = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReasoningTokens = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CacheWrite1hTokens = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReasoningLevel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? FirstTokenMs = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? DurationMs = null);
