namespace MeetingCopilot.Core;

/// <summary>What an account has left this period and what its credit balance can still cover, derived here
/// rather than in a view so every surface reports the same figure from the same ratios.</summary>
public sealed record UsageBalance(
    double Limit,
    double Used,
    double Reserved,
    double Remaining,
    double CreditBalance,
    double CreditAvailable,
    double CreditUsed)
{
    /// <summary>What is committed: used plus reserved, so this can exceed <see cref="Used"/>.</summary>
    public double Committed => Used + Reserved;

    /// <summary>Committed share of the limit, clamped to [0, 1]. Zero when there is no limit to be a share of.</summary>
    public double Fraction => Limit > 0 ? Math.Clamp(Committed / Limit, 0, 1) : 0;

    /// <summary>
    /// Leaves out Reserved, so it can be below Fraction.
    /// </summary>
    public double UsedFraction => Limit > 0 ? Math.Clamp(Used / Limit, 0, 1) : 0;

    public bool HasCredit => CreditAvailable > 0 || CreditBalance > 0 || CreditUsed > 0;

    /// <summary>
    /// Critical needs a positive limit; with Limit 0 the level is always Normal. Limit 100, Used
    /// 70, Reserved 20 gives Fraction 0.9, so Critical.
    /// </summary>
    public UsageLevel Level =>
        Limit > 0 && (Remaining <= 0 || Fraction >= 0.90) ? UsageLevel.Critical
        : Fraction >= 0.75 ? UsageLevel.Warning
        : UsageLevel.Normal;
}
