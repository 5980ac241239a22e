namespace MeetingCopilot.Core;

/// <summary>A model's weight against the usage balance, and what its input and output tokens cost per million
/// when priced. Either price may be absent, which means "no per-model figure" rather than zero.</summary>
public sealed record ModelCost(double Weight, double? InputUsdPerMillion, double? OutputUsdPerMillion);
