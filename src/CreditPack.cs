namespace MeetingCopilot.Core;

/// <summary>A priced bundle of prepaid credits: a unit count and a price in US cents.</summary>
public sealed record CreditPack(double Units, double PriceUsdCents);
