using System.Globalization;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// The usage counter's entitlement snapshot. It holds the AI token balance,
/// the speech seconds balance and the reset time. It also holds the credit
/// packs on sale and the per-model cost weights.
/// </summary>
public sealed record UsageSnapshot(
    bool? Enabled,
    UsageBalance Tokens,
    UsageBalance Seconds,
    DateTimeOffset? ResetAt,
    CreditPack? TokenPack,
    CreditPack? SpeechPack,
    IReadOnlyDictionary<string, ModelCost>? ModelCosts)
{
    /// <summary>
    /// The plan the counter reports ("free" or "paid"). Null when the payload
    /// carries no plan or an unknown one.
    /// </summary>
    public string? Plan { init; get; }

    /// <summary>
    /// The plan's allowance in tokens and seconds, clamped at zero. Null when
    /// the counter reports none.
    /// </summary>
    public (double Tokens, double Seconds)? PaidAllowance { init; get; }

    /// <summary>
    /// False when the plan is unknown or absent.
    /// </summary>
    public bool IsFree => Plan == "free";

    public static UsageSnapshot? Parse(JsonNode? data)
    {
        // Accepts the snapshot either nested under "usage" or as the payload itself.
        var usage = data?["usage"] as JsonObject ?? data as JsonObject;
        // Null unless at least one of the two balances is an object. A payload carrying only one
        // of them still parses, and the other reads as zeros.
        if (usage is null || (usage["tokens"] is not JsonObject && usage["seconds"] is not JsonObject))
        {
            return null;
        }
        var costs = new Dictionary<string, ModelCost>(StringComparer.Ordinal);
        // Top-level costs are read first and the usage-level map second, so a key present in both
        // takes the usage-level entry.
        foreach (var source in new[] { data?["modelCosts"], usage["modelCosts"] })
        {
            if (source is not JsonObject map)
            {
                continue;
            }
            foreach (var (key, node) in map)
            {
                var weight = Number(node?["weight"]);
                // Entries with a missing or non-positive weight are dropped, so every stored cost
                // has a weight above zero.
                if (weight is > 0)
                {
                    costs[key] = new(
                        weight.Value,
                        Number(node?["inputUsdPerMillion"]),
                        Number(node?["outputUsdPerMillion"]));
                }
            }
        }
        // A timestamp without an offset is read as UTC. Anything unparseable leaves the reset time
        // null.
        DateTimeOffset? resetAt = usage["resetAt"] is JsonValue resetValue
            && resetValue.TryGetValue<string>(out var reset)
            && DateTimeOffset.TryParse(reset, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
        var plan = usage["plan"] is JsonValue planValue
            && planValue.TryGetValue<string>(out var planText)
            && planText is "free" or "paid"
            ? planText
            : null;
        var allowance = usage["paidAllowance"];
        return new(
            usage["enabled"] is JsonValue enabledValue && enabledValue.TryGetValue<bool>(out var enabled) ? enabled : null,
            Balance(usage["tokens"]), Balance(usage["seconds"]),
            resetAt, Pack(usage["tokenPack"]), Pack(usage["speechPack"]), costs)
        {
            Plan = plan,
            PaidAllowance = Number(allowance?["tokens"]) is { } tokens
            && Number(allowance?["seconds"]) is { } seconds
            ? (Math.Max(0, tokens), Math.Max(0, seconds))
            : null
        };
    }

    static UsageBalance Balance(JsonNode? n) => new(
        Math.Max(0, Number(n?["limit"]) ?? 0),
        Math.Max(0, Number(n?["used"]) ?? 0),
        Math.Max(0, Number(n?["reserved"]) ?? 0),
        Math.Max(0, Number(n?["remaining"]) ?? (Math.Max(0, Number(n?["limit"]) ?? 0) - Math.Max(0, Number(n?["used"]) ?? 0) - Math.Max(0, Number(n?["reserved"]) ?? 0))),
        Number(n?["creditBalance"]) ?? 0,
        Math.Max(0, Number(n?["creditAvailable"]) ?? Math.Max(0, Number(n?["creditBalance"]) ?? 0)),
        Math.Max(0, Number(n?["creditUsed"]) ?? 0));

    /// <summary>
    /// A pack needs a positive unit count. A price of zero is accepted.
    /// </summary>
    static CreditPack? Pack(JsonNode? n)
        => Number(n?["units"]) is double units and > 0
        && Number(n?["priceUsdCents"]) is double price and >= 0
            ? new(units, price) : null;

    /// <summary>
    /// A JSON number, and only a finite one. NaN and Infinity would pass
    /// through the Math.Max clamps.
    /// </summary>
    internal static double? Number(JsonNode? n)
        => n is JsonValue value && value.TryGetValue<double>(out var number) && double.IsFinite(number) ? number : null;
}

/// <summary>
/// The counter's "units" are LLM tokens weighted by the model that made them:
/// the baseline model counts 1:1 and a pricier model counts several times more.
/// </summary>
public static class UsageText
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The help text shown wherever usage is first explained.</summary>
    public const string UnitsHelp = "AI usage is counted in units. 1 unit = 1 token on the baseline model (Gemini Flash-Lite class). Pricier models use more units per token, e.g. Claude Sonnet 5: 20 per input token, 25 per output token.";

    public static string Compact(double value)
    {
        // Negative values print as zero.
        value = Math.Max(0, value);
        if (value < 1000)
        {
            return Math.Round(value).ToString("0", Invariant);
        }
        var (scale, suffix) = value >= 1_000_000_000 ? (1_000_000_000.0, "B")
            : value >= 1_000_000 ? (1_000_000.0, "M")
            : (1000.0, "K");
        var scaled = value / scale;
        // Rolls over to the next suffix when rounding would print 1000 of a unit: 999,950 gives
        // 999.95K, which rounds to 1000, so the result is "1M" rather than "1000K". B has no next
        // suffix and keeps growing, e.g. "1500B".
        if (Math.Round(scaled, scaled >= 100 ? 0 : 1) >= 1000 && suffix != "B")
        {
            return Compact(scale * 1000);
        }
        return (scaled >= 100 ? Math.Round(scaled).ToString("0", Invariant) : scaled.ToString("0.#", Invariant)) + suffix;
    }

    public static string Minutes(double seconds)
    {
        var minutes = Math.Max(0, seconds) / 60;
        // A fractional value is shown only under ten minutes: 90 s gives "1.5 min", 3725 s gives
        // "62 min".
        return (minutes < 10 && minutes > 0 && minutes != Math.Floor(minutes)
            ? minutes.ToString("0.#", Invariant)
            : Compact(Math.Round(minutes))) + " min";
    }

    /// <summary>
    /// Every kind other than "seconds" is shown as units.
    /// </summary>
    public static string Units(string kind, double value) => kind == "seconds"
        ? Minutes(value)
        : Compact(value) + " units";

    /// <summary>
    /// "n/a" when the limit is zero, since no percentage exists then.
    /// </summary>
    public static string Percent(UsageBalance b)
        => b.Limit > 0 ? Math.Round(b.Fraction * 100).ToString("0", Invariant) + "%" : "n/a";

    /// <summary>
    /// 1999 cents gives "$19.99".
    /// </summary>
    public static string Price(double cents) => "$" + (cents / 100).ToString("0.00", Invariant);

    public static string Reset(DateTimeOffset? resetAt, DateTimeOffset now)
    {
        if (resetAt is not { } at)
        {
            return "";
        }
        var remaining = at - now;
        if (remaining <= TimeSpan.Zero)
        {
            return "Resets now";
        }
        // Under an hour, minutes round up with a floor of 1, so 30 s reads "in 1 min". Longer
        // spans round to the nearest hour or day.
        var relative = remaining.TotalHours < 1 ? "in " + Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes)) + " min"
            : remaining.TotalDays < 1 ? "in " + (int)Math.Round(remaining.TotalHours) + " h"
            : "in " + (int)Math.Round(remaining.TotalDays) + (Math.Round(remaining.TotalDays) == 1 ? " day" : " days");
        // The clock time is printed in the offset the value carries, with invariant (English) day
        // names.
        return "Resets " + at.ToString("ddd h:mm tt", Invariant) + " (" + relative + ")";
    }

    /// <summary>
    /// The AI balance as one phrase: used / limit, any reserved amount and the
    /// percentage.
    /// </summary>
    public static string AiSummary(UsageBalance b)
        => Compact(b.Used) + " / " + Compact(b.Limit)
           + (b.Reserved > 0 ? " · " + Compact(b.Reserved) + " reserved" : "")
           + " · " + Percent(b);

    /// <summary>The speech balance in minutes.</summary>
    public static string SpeechSummary(UsageBalance b)
        => Minutes(b.Used) + " / " + Minutes(b.Limit)
           + (b.Reserved > 0 ? " · " + Minutes(b.Reserved) + " reserved" : "")
           + " · " + Percent(b);
}

/// <summary>
/// The Live model catalog, the part of it a model picker needs: the provider
/// families, which of them are served, and the labels that carry each model's
/// usage weight.
/// </summary>
public static class ModelCatalog
{
    public const string DefaultProvider = "celeris";

    /// <summary>
    /// Every provider family, in preference order.
    /// </summary>
    public static readonly string[] Providers = ["anthropic", "openai", "gemini", "deepseek", DefaultProvider];

    /// <summary>
    /// The requested family when the catalog serves models for it. Otherwise
    /// the first served family in preference order, the default first. When
    /// no family is served, the request is returned unchanged.
    /// </summary>
    public static string Effective(string preferred, IReadOnlyDictionary<string, string[]> served)
        => served.TryGetValue(preferred, out var models) && models.Length > 0
            ? preferred
            : Providers.Prepend(DefaultProvider).FirstOrDefault(p => served.TryGetValue(p, out var found) && found.Length > 0)
                ?? preferred;

    /// <summary>The family name as the catalog reads it.</summary>
    public static string ProviderLabel(string provider) => provider switch
    {
        "anthropic" => "Claude (Anthropic)",
        "openai" => "OpenAI",
        "gemini" => "Gemini (Google)",
        "deepseek" => "DeepSeek",
        DefaultProvider => "HintGhost",
        _ => provider,
    };

    /// <summary>
    /// The families a model picker may offer: those with served models, the
    /// default first. When none are served, it offers all of them.
    /// </summary>
    public static string[] Offered(IReadOnlyDictionary<string, string[]> served)
    {
        // Prepend puts the default first, and Distinct removes its second copy at the end of
        // Providers.
        var offered = Providers.Prepend(DefaultProvider).Distinct()
            .Where(p => served.TryGetValue(p, out var models) && models.Length > 0)
            .ToArray();
        return offered.Length > 0 ? offered : Providers.Prepend(DefaultProvider).Distinct().ToArray();
    }

    /// <summary>
    /// The model as the catalog names it. The default family's id carries the
    /// family prefix ("celeris-aurora-4"), so the menu drops that prefix and
    /// capitalises the remaining words.
    /// </summary>
    public static string ModelName(string provider, string model)
    {
        if (provider != DefaultProvider || !model.StartsWith(DefaultProvider, StringComparison.Ordinal))
        {
            return model;
        }
        // RemoveEmptyEntries drops the empty piece left by the leading dash, so p[0] always
        // exists. "celeris-aurora-4" becomes "HintGhost Aurora 4".
        var words = model[DefaultProvider.Length..].Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]);
        return string.Join(" ", words.Prepend("HintGhost"));
    }

    /// <summary>
    /// The DeepSeek model ids.
    /// </summary>
    public static readonly string[] DeepSeekModels = ["deepseek-chat", "deepseek-reasoner"];

    /// <summary>
    /// One model's weight as a usage multiplier with the "x usage" suffix: up
    /// to two decimals below 10, up to one from 10 on.
    /// </summary>
    public static string Multiplier(double weight)
    {
        var culture = CultureInfo.InvariantCulture;
        // 1.25 gives "1.25x usage", 12.34 gives "12.3x usage".
        return (weight < 10 ? weight.ToString("0.##", culture) : weight.ToString("0.#", culture)) + "x usage";
    }

    /// <summary>
    /// The model's name plus its usage multiplier when the catalog prices it.
    /// The bare name when it does not.
    /// </summary>
    public static string ModelLabel(IReadOnlyDictionary<string, ModelCost>? costs, string provider, string model)
        => costs is not null && costs.TryGetValue(provider + "/" + model, out var cost)
            ? ModelName(provider, model) + " · " + Multiplier(cost.Weight)
            : ModelName(provider, model);
}
