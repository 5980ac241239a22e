using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public sealed record AuthConfig(bool EmailVerification, bool PasswordReset)
{
    // Until the server says otherwise, verification stays off rather than guessing that email will be delivered.
    public static readonly AuthConfig Off = new(false, false);

    public static AuthConfig Parse(JsonNode node) => new(
        EmailVerification: Flag(node, "emailVerification"),
        PasswordReset: Flag(node, "passwordReset"));

    /// <summary>
    /// A null node, a missing key or a non-boolean value such as the string "true" all read as
    /// false.
    /// </summary>
    private static bool Flag(JsonNode node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
