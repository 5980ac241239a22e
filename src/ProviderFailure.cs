/*
 * Turns a failed provider HTTP response into a ProviderFailure. Read buffers at most 32 KiB of the
 * body, tries to parse it as JSON and hands the status, body and first Retry-After value to
 * Classify. Classify decides whether to rotate the key, whether the request counts as rejected,
 * and how long to wait before a retry.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// Rotate is set only for credential, billing and quota failures, and RetrySeconds is non-zero only
/// for status 429.
/// </summary>
public sealed record ProviderFailure(bool Rotate, bool Rejected, int RetrySeconds) {
    public static ProviderFailure Classify(int status, JsonNode? body, string? retryAfter = null) {
        // A missing or non-object body becomes an empty object, and a nested error object is
        // preferred over the top level, so the lookups below never see null.
        var obj = body as JsonObject ?? new JsonObject();
        var error = obj["error"] as JsonObject ?? obj;
        // Only string values count, and any other value yields an empty token. The
        // details[].reason strings join the same list, all lowercased for exact matching.
        var tokens = new[] { "code", "type", "status", "err_code" }
            .Select(key => (error?[key] as JsonValue)?.TryGetValue<string>(out var value) == true ? value.ToLowerInvariant() : "")
            .Concat(Wire.Array(error, "details").Select(d => d is JsonObject jo && jo["reason"] is JsonValue jv && jv.TryGetValue<string>(out var r) ? r.ToLowerInvariant() : ""))
            .ToArray();
        var credential = new[] { "api_key_invalid", "api_key_expired", "invalid_api_key", "invalid_auth", "authentication", "authentication_error", "permission_error", "insufficient_permissions" };
        var exhausted = new[] { "insufficient_quota", "insufficient_balance", "credit_balance_exhausted", "organization_spend_limit_exceeded", "project_spend_limit_exceeded", "organization_usage_limit_exceeded", "usage_limit_exceeded", "asr_payment_required", "payment_required", "billing_error", "quota_exceeded" };
        var message = (error["message"] as JsonValue)?.TryGetValue<string>(out var m) == true ? m.ToLowerInvariant() : "";
        // Any of these conditions marks the key as unusable: a 401, 402 or 403 status; a
        // credential or exhaustion token; a key error message; a 400 with one of two
        // credit-balance wordings; or a 404 for a missing model.
        if (status is 401 or 402 or 403
            || tokens.Intersect(credential).Any()
            || tokens.Intersect(exhausted).Any()
            || message.StartsWith("api key expired", StringComparison.Ordinal)
            || message.StartsWith("api key not valid", StringComparison.Ordinal)
            || status == 400 && tokens.Contains("invalid_request_error") && (
                message.StartsWith("your credit balance is too low to access the anthropic api", StringComparison.Ordinal)
                || message.StartsWith("your credit balance is too low to access the claude api", StringComparison.Ordinal)
            )
            || status == 404 && tokens.Any(c => c == "model_not_found" || c == "not_found_error")) {
            return new ProviderFailure(true, true, 0);
        }
        // Retry-After is read as seconds first and then as a date, with 30 seconds as the
        // fallback. For example, 2.5 gives 3, and a past date clamps to 1.
        var retry = 30;
        if (double.TryParse(retryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            && double.IsFinite(seconds)) {
            retry = (int)Math.Clamp(Math.Ceiling(seconds), 1, 3600);
        } else if (DateTimeOffset.TryParse(retryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) {
            retry = (int)Math.Clamp(Math.Ceiling((when - DateTimeOffset.UtcNow).TotalSeconds), 1, 3600);
        }
        // Any other failure is not rotated. The listed client errors and 429 count as rejected,
        // and only 429 carries a wait.
        return new ProviderFailure(false, status is 400 or 404 or 405 or 413 or 415 or 422 or 429, status == 429 ? retry : 0);
    }

    internal static async Task<ProviderFailure> Read(HttpResponseMessage response, CancellationToken ct) {
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[32768];
        var size = 0;
        // A body longer than 32 KiB is cut off and then usually fails to parse, leaving only the
        // status and header to classify.
        while (size < buffer.Length) {
            var read = await stream.ReadAsync(buffer.AsMemory(size), ct);
            if (read == 0) break;
            size += read;
        }
        JsonNode? body = null;
        try {
            body = JsonNode.Parse(buffer.AsSpan(0, size));
        } catch (JsonException) {
            // A provider can return an HTML error page; keep the status classification.
        }
        return Classify((int)response.StatusCode, body, response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null);
    }
}

public sealed record ProviderCall(Uri Url, Uri CountUrl, JsonNode Payload, JsonNode CountBody, int Estimate, bool HasImages);
