using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// A prepared checkout: the payment page to send the user to, and the order id
/// to return with.
/// </summary>
public sealed record CheckoutLink(string? Url, string? OrderId);

/// <summary>
/// Credit pack purchases: the request body, the checkout URL check and the
/// checkout response.
/// </summary>
public static class Purchase
{
    /// <summary>The two unit kinds a pack can buy.</summary>
    public static string KindFor(bool tokens) => tokens ? "tokens" : "seconds";

    /// <summary>The purchase request body. `requestId` is the caller's per-attempt UUID and `kind` is the metric the pack buys.</summary>
    public static object Request(string kind, string requestId)
        => kind is "tokens" or "seconds"
            ? Guid.TryParse(requestId, out _)
                ? new { requestId, kind }
                : throw new ArgumentException("Invalid purchase request id.")
            : throw new ArgumentException("Unknown credit type.");

    /// <summary>The prepared payment page, accepted only as an HTTPS URL of a real host with no userinfo: the counter supplies it, so it is treated as untrusted before any browser is trusted to open it.</summary>
    public static Uri? SafeCheckoutUrl(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0
                ? uri
                : null;

    /// <summary>The checkout response: where the user pays, and the order id.</summary>
    public static CheckoutLink Parse(JsonNode? response)
        => new(
            SafeCheckoutUrl(Wire.Text(response, "url", ""))?.AbsoluteUri
                ?? throw new InvalidDataException("Checkout returned an invalid payment link."),
            Wire.Text(response, "orderId", ""));
}
