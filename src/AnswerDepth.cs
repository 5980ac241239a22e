using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// The answer-depth control: how detailed one assistant answer should be. The chosen depth is an
/// instruction appended to the assistant prompt.
/// </summary>
public static class AnswerDepth
{
    public const string Brief = "brief";
    public const string Normal = "normal";
    public const string Deep = "deep";

    /// <summary>Levels in the order the control steps through them.</summary>
    public static readonly string[] Levels = { Brief, Normal, Deep };

    /// <summary>The short label shown on the control.</summary>
    public static string Label(string depth)
    {
        return depth switch
        {
            Brief => "Brief",
            Deep => "Deep",
            _ => "Normal",
        };
    }

    /// <summary>The next level up; Deep stays Deep.</summary>
    public static string Deeper(string depth)
    {
        return depth == Brief ? Normal : Deep;
    }

    /// <summary>The next level down; Brief stays Brief.</summary>
    public static string Briefer(string depth)
    {
        return depth == Deep ? Normal : Brief;
    }

    /// <summary>
    /// The instruction appended to the assistant prompt for this answer only, or null at
    /// <see cref="Normal"/>, which adds nothing.
    /// </summary>
    public static string? Instruction(string depth)
    {
        return depth switch
        {
            Brief => "ANSWER DEPTH FOR THIS ANSWER: BRIEF. The interviewer prefers a relaxed, high-level conversation. Answer in 2-4 short spoken sentences: the main point in plain words, as a general summary of what was done and why (for example: \"I built it like this, so that...\"). Skip numbers, internals and lists unless the question asks for them. If code is required, keep it complete but minimal. This overrides the profile's answer length.",
            Deep => "ANSWER DEPTH FOR THIS ANSWER: DEEP. The interviewer wants precise, detailed answers. Be specific and technical: name the components and the data flow, where data is stored and processed (local or remote), concurrency and async handling, limits and sizes, failure handling, and the tradeoff behind each choice. Use concrete facts from the background; never invent metrics or experience, and when a number is unknown say how you would determine it. Keep it organized so it is easy to read aloud. This overrides the profile's answer length.",
            _ => null,
        };
    }

    /// <summary>
    /// The assistant request with the depth instruction appended to its prompt, or the unchanged
    /// request at Normal or off the copilot flag.
    /// </summary>
    public static object Apply(object request, string flag, string depth)
    {
        string? instruction = flag == "copilot" ? Instruction(depth) : null;
        if (instruction is null)
        {
            return request;
        }

        JsonNode node = JsonSerializer.SerializeToNode(request, Wire.Json)!;
        string prompt = Wire.Text(node, "prompt", "");
        node["prompt"] = prompt + "\n\n" + instruction;
        return node;
    }
}
