using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// The Ask-AI bar's thinking control: the effort of one manual answer, instant or balanced.
/// </summary>
public static class AskThinking
{
    public const string Quick = "quick";
    public const string Think = "think";

    /// <summary>The wire effort of a mode; anything else reads as the instant default.</summary>
    public static string Level(string mode)
    {
        return mode == Think ? "balanced" : "instant";
    }

    /// <summary>
    /// The effort to run a request with: the caller's deliberate choice when it names one (the
    /// request's reasoning field, instant or balanced, on the ask flag), else the configured
    /// level for the flag.
    /// </summary>
    public static string For(IReadOnlyDictionary<string, string> policy, JsonNode request)
    {
        string flag = Wire.Text(request, "flag", "copilot");
        if (flag == "ask-ai"
            && request["reasoning"] is JsonValue wanted
            && wanted.TryGetValue(out string? level)
            && (level == "instant" || level == "balanced"))
        {
            return level;
        }

        return ProviderProtocol.ReasoningLevelFor(policy, flag);
    }
}
