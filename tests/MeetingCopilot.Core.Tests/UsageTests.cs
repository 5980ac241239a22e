/*
 * Tests how account usage, plan access, model catalog labels and purchases are parsed and shown,
 * using JSON written inline or records built by hand. UsageSnapshot and AccessSummary are read
 * from server-shaped JSON and then turned into levels, headlines and detail text. UsageText
 * formats numbers and times, and ModelCatalog picks providers and builds labels. PlanRules decides
 * when to offer an upgrade, and Purchase checks purchase requests and checkout links.
 */
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core.Tests;

public class UsageTests
{
    /// <summary>
    /// A fixed instant keeps the weekday, clock time and countdown in the reset text stable.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_usage_snapshot_reads_the_balances_plan_credit_and_model_costs()
    {
        // The JSON pairs a valid token balance with bad seconds values, an overflowing 1e400 and a
        // negative remaining. It also has model costs both inside usage and at the top level.
        var usage = UsageSnapshot.Parse(JsonNode.Parse("""
            {"usage":{"plan":"free","tokens":{"limit":1000,"used":700,"reserved":200,"creditBalance":50},
              "seconds":{"limit":600,"used":1e400,"remaining":-5},"resetAt":"2026-12-15T00:00:00Z",
              "tokenPack":{"units":1000000,"priceUsdCents":500},"modelCosts":{"openai/gpt-6-sol":{"weight":20},"x/y":{"weight":0}}},
             "modelCosts":{"gemini/flash":{"weight":1,"inputUsdPerMillion":0.1}}}
            """))!;
        // Remaining is limit minus used minus reserved: 1000 - 700 - 200 = 100.
        Assert.Equal((100, 50), (usage.Tokens.Remaining, usage.Tokens.CreditAvailable));
        // Both the overflowing used value and the negative remaining read as 0.
        Assert.Equal((0, 0), (usage.Seconds.Used, usage.Seconds.Remaining));
        Assert.True(usage.IsFree);
        Assert.Equal(new CreditPack(1_000_000, 500), usage.TokenPack);
        // Costs from both places are merged, and the entry with weight 0 is left out.
        Assert.Equal(["gemini/flash", "openai/gpt-6-sol"], usage.ModelCosts!.Keys.Order());
        // 100 of 1000 left is Critical and 20 of 100 left is Warning. A zero limit gives Normal.
        Assert.Equal(UsageLevel.Critical, usage.Tokens.Level);
        Assert.Equal(UsageLevel.Warning, new UsageBalance(100, 80, 0, 20, 0, 0, 0).Level);
        Assert.Equal(UsageLevel.Normal, new UsageBalance(0, 80, 0, 0, 0, 0, 0).Level);
        // Without a tokens object there is no snapshot at all.
        Assert.Null(UsageSnapshot.Parse(JsonNode.Parse("""{"usage":{"plan":"free"}}""")));
        // A plan of "pro" with an empty tokens object still parses, but its Plan reads as null.
        Assert.Null(UsageSnapshot.Parse(JsonNode.Parse("""{"usage":{"plan":"pro","tokens":{}}}"""))!.Plan);
    }

    [Fact]
    public void Usage_text_rolls_over_units_and_counts_down_to_the_reset()
    {
        // 999,960 rounds to 1000.0K, so it rolls over to 1M instead of printing 1000K.
        Assert.Equal(("999", "1.5K", "1M", "120K"), (UsageText.Compact(999.4), UsageText.Compact(1_500), UsageText.Compact(999_960), UsageText.Compact(120_400)));
        // Input is in seconds: 90 becomes 1.5 min, and a negative count shows as 0.
        Assert.Equal(("1.5 min", "12 min", "0 min"), (UsageText.Minutes(90), UsageText.Minutes(720), UsageText.Minutes(-5)));
        Assert.Equal("Resets now", UsageText.Reset(Now, Now));
        // Thirty minutes ahead gives the weekday and 12-hour clock time plus a countdown in
        // minutes. Two days ahead counts in days.
        Assert.Equal("Resets Mon 12:30 PM (in 30 min)", UsageText.Reset(Now.AddMinutes(30), Now));
        Assert.EndsWith("(in 2 days)", UsageText.Reset(Now.AddDays(2), Now));
        // The percentage counts reserved tokens as spent: (700 + 200) / 1000 = 90%.
        Assert.Equal("700 / 1K · 200 reserved · 90%", UsageText.AiSummary(new UsageBalance(1000, 700, 200, 100, 0, 0, 0)));
    }

    [Fact]
    public void The_model_catalog_offers_served_families_and_labels_models_with_their_weight()
    {
        var served = new Dictionary<string, string[]> { ["gemini"] = ["flash"], ["openai"] = [] };
        // openai is served with an empty model list, so the choice moves to gemini. With nothing
        // served at all, the requested provider is kept.
        Assert.Equal("gemini", ModelCatalog.Effective("openai", served));
        Assert.Equal("deepseek", ModelCatalog.Effective("deepseek", new Dictionary<string, string[]>()));
        Assert.Equal(["gemini"], ModelCatalog.Offered(served));
        Assert.Equal(ModelCatalog.DefaultProvider, ModelCatalog.Offered(new Dictionary<string, string[]>())[0]);
        // Only celeris model ids are turned into display names. Other families keep the raw id.
        Assert.EndsWith(" Aurora 4", ModelCatalog.ModelName("celeris", "celeris-aurora-4"));
        Assert.Equal("celeris-aurora-4", ModelCatalog.ModelName("openai", "celeris-aurora-4"));
        var costs = new Dictionary<string, ModelCost> { ["openai/gpt-6-sol"] = new(12.5, null, null), ["gemini/flash"] = new(1.25, null, null) };
        // The label adds the model's weight as a usage multiplier. A model with no cost entry
        // keeps its bare name.
        Assert.Equal("gpt-6-sol · 12.5x usage", ModelCatalog.ModelLabel(costs, "openai", "gpt-6-sol"));
        Assert.Equal("flash · 1.25x usage", ModelCatalog.ModelLabel(costs, "gemini", "flash"));
        Assert.Equal("other", ModelCatalog.ModelLabel(costs, "openai", "other"));
    }

    [Fact]
    public void Access_summary_says_what_the_plan_allows()
    {
        // An empty plan string and an unparseable expiresAt both read as null.
        var free = AccessSummary.Parse(JsonNode.Parse("""{"access":{"allowed":true,"source":"free","plan":"","expiresAt":"soon"}}"""))!;
        Assert.Equal((null, null, "Free plan"), (free.ExpiresAt, free.Plan, free.Headline));
        Assert.True(free.CanUpgrade);
        Assert.StartsWith("Every feature", free.Detail(Now));
        // Parse also accepts the access fields at the top level, without the access wrapper.
        var renewing = AccessSummary.Parse(JsonNode.Parse("""{"allowed":true,"source":"subscription","status":"active","expiresAt":"2027-01-05T00:00:00Z"}"""))!;
        Assert.Equal(("Pro plan active", "Renews Jan 5, 2027"), (renewing.Headline, renewing.Detail(Now)));
        Assert.Equal("Ends Jan 5, 2027", (renewing with { CancelAtPeriodEnd = true }).Detail(Now));
        Assert.Equal("Pro subscription past due", (renewing with { Allowed = false, Status = "past_due" }).Headline);
        Assert.Equal("Access disabled", (renewing with { Source = "blocked" }).Headline);
        // A blocked account that is not paid is offered no upgrade.
        Assert.False((renewing with { Source = "blocked", Paid = false }).CanUpgrade);
        Assert.Equal("Active until Jan 5, 2027", (renewing with { Source = "crypto" }).Detail(Now));
        // Without an allowed field the summary does not parse.
        Assert.Null(AccessSummary.Parse(JsonNode.Parse("""{"access":{"source":"free"}}""")));

        var freeUsage = UsageSnapshot.Parse(JsonNode.Parse("""{"plan":"free","tokens":{}}"""));
        Assert.True(PlanRules.OffersUpgrade("WEEKLY_LIMIT", freeUsage));
        Assert.False(PlanRules.OffersUpgrade("emailSendFailed", freeUsage));
        // Without a usage snapshot no upgrade is offered, even for UPGRADE_REQUIRED.
        Assert.False(PlanRules.OffersUpgrade("UPGRADE_REQUIRED", null));
    }

    [Fact]
    public void Purchases_need_a_real_id_a_known_kind_and_a_safe_checkout_link()
    {
        var id = Guid.NewGuid().ToString();
        // The serialized forms are compared, so property names and their order must match.
        // KindFor(false) gives the seconds kind.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(new { requestId = id, kind = "seconds" }), System.Text.Json.JsonSerializer.Serialize(Purchase.Request(Purchase.KindFor(false), id)));
        // A request id that is not a GUID is refused, and so is an unknown kind.
        Assert.Throws<ArgumentException>(() => Purchase.Request("tokens", "order-1"));
        Assert.Throws<ArgumentException>(() => Purchase.Request("minutes", id));
        Assert.Equal(new CheckoutLink("https://pay.example/c/1", "o1"), Purchase.Parse(JsonNode.Parse("""{"url":"https://pay.example/c/1","orderId":"o1"}""")));
        // A checkout link must use https and carry no user info. Plain http, embedded credentials
        // and javascript URLs are refused.
        foreach (var url in new[] { "http://pay.example/c", "https://user:pw@pay.example/c", "javascript:alert(1)" })
            Assert.Throws<InvalidDataException>(() => Purchase.Parse(new JsonObject { ["url"] = url }));
    }
}
