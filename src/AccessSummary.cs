using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// Billing state for the burger menu's account page, parsed from the wire's
/// `access` object. Mirrors Sources/MeetingCopilot/LimitNotice.swift. Kept
/// separate from LimitNotice because that type is a formatting-only payload a
/// client constructs directly by reading inline fields off a response; this one
/// has real invariants worth exercising.
///
/// Display-only: the server decides every entitlement boundary (weekly spend until
/// usage accounting records include a plan field, per-request reasoning cap, Pro's
/// effectively-unlimited caps). This type answers "what should the account page
/// say", never "may this user transcribe". See the contract comment on
/// backend/src/server.js — `paid` in particular exists because `source`
/// cannot be used to infer it without over-trusting one flag.
/// </summary>
public sealed record AccessSummary(
    bool Allowed, string Source, string? Plan, string Status,
    DateTimeOffset? ExpiresAt, bool CancelAtPeriodEnd, bool? Paid = null)
{
    /// Null unless the response's `access` object actually carried the
    /// documented fields — a server this client half knows about.
    public static AccessSummary? Parse(JsonNode? response)
    {
        // Accepts both a wrapped response and a bare `access` object. If `access` exists but is
        // not an object, the whole response is read as the access object.
        var access = (response?["access"] as JsonObject) ?? (response as JsonObject);
        // A missing or JSON-null `allowed` means an unrecognised shape, so this returns null
        // rather than guessing.
        if (access?["allowed"] == null) return null;

        // Only string values are tried. A numeric timestamp also ends up absent. A string without
        // an offset is read as UTC because of AssumeUniversal.
        DateTimeOffset? expiresAt = null;
        // Mirrors coerceDate on the wire: anything that doesn't actually parse as
        // a real instant is treated as absent rather than carried around as a malformed date.
        if (access["expiresAt"] is JsonValue ev
            && ev.TryGetValue<string>(out var evS)
            && DateTimeOffset.TryParse(evS, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var evDate))
            expiresAt = evDate;

        // Absent or non-boolean `paid` stays null, so IsPaid falls back to the Allowed/Source
        // rule.
        bool? paid = access["paid"] is JsonValue pv && pv.TryGetValue<bool>(out var pvB) ? pvB : null;
        // `allowed` is known non-null here, but a non-boolean value throws instead of returning
        // null.
        return new AccessSummary(
            Allowed: access["allowed"]!.GetValue<bool>(),
            Source: Wire.Text(access, "source", "none"),
            // The wire always emits a `plan` key; only a real, non-empty string counts.
            Plan: (access["plan"] is JsonValue plv && plv.TryGetValue<string>(out var plS) && plS.Length > 0) ? plS : null,
            Status: Wire.Text(access, "status", ""),
            ExpiresAt: expiresAt,
            CancelAtPeriodEnd: access["cancelAtPeriodEnd"] is JsonValue cv && cv.TryGetValue<bool>(out var cvB) && cvB,
            Paid: paid
        );
    }

    /// Wire `paid` boolean, with the all-free fallback: only the free plan (or no
    /// known plan) means unpaid, matching every pre-flag release.
    public bool IsPaid => Paid ?? (Allowed && Source != "free");

    /// Backend's new free plan always reports allowed:true, so IsPaid is
    /// the real discriminator — allowed==false is now reserved for blocked/disabled.
    public bool IsFree => Source == "free" && !IsPaid;

    /// Whether the UI should surface an upgrade CTA for this account's
    /// access state. False once paid, or once an account is outright blocked —
    /// the latter has nothing to buy.
    public bool CanUpgrade => !IsPaid && Source != "blocked";

    /// <summary>
    /// Arm order matters. "blocked" wins outright, and a paid "free" source drops to the default
    /// arm. A subscription with status "past_due" shows "Pro subscription past due".
    /// </summary>
    public string Headline => Source switch
    {
        "blocked" => "Access disabled",
        "free" when !IsPaid => Allowed ? "Free plan" : "Free plan unavailable",
        "complimentary" => Allowed ? "Pro · complimentary" : "Complimentary access ended",
        "crypto" => Allowed ? "Pro · prepaid" : "Prepaid access ended",
        "subscription" => Allowed ? "Pro plan active" : $"Pro subscription {(Status.Length > 0 ? Status.Replace('_', ' ') : "inactive")}",
        _ => Allowed ? (IsPaid ? "Pro plan active" : "Access active") : "No active plan",
    };

    /// <summary>
    /// Checks run in priority order. Blocked beats not-allowed, which beats the free-plan text.
    /// </summary>
    public string Detail(DateTimeOffset now)
    {
        if (Source == "blocked") return "This account is blocked. Contact support.";
        if (!Allowed) return "Upgrade to Pro on your account page to use AI answers and transcription.";
        if (IsFree) return "Every feature, within a smaller weekly allowance. Upgrade to Pro for much more.";
        if (ExpiresAt is not { } expiresAt) return "";
        // The date is formatted in the offset it was parsed with, not the device's zone. Invariant
        // culture keeps the month names in English.
        var date = expiresAt.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return Source == "subscription"
            ? (CancelAtPeriodEnd ? $"Ends {date}" : $"Renews {date}")
            : $"Active until {date}";
    }
}

/// <summary>
/// A null usage snapshot never offers an upgrade.
/// </summary>
public static class PlanRules
{
    /// Wire error codes where a fresh, higher-limit plan can resolve the
    /// shortage — weekly usage or the per-reasoning cap. Delivery failures
    /// (emailDeliveryTimeout, emailSendFailed) and everything else never count:
    /// a plan change doesn't fix them, and pairing such a copy with an upgrade
    /// link would teach users that access is a vending machine.
    public static bool OffersUpgrade(string? code, UsageSnapshot? usage)
        => (code is "WEEKLY_LIMIT" or "UPGRADE_REQUIRED") && (usage?.IsFree ?? false);
}
