/*
 * Holds the app's stored state: profiles with the active one, notes, a queue of pending writes,
 * user preferences, and an exception that carries a status and a code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public sealed record Note(string Id, string Content, string Tag, string Title, string CreatedAt)
{
    /// <summary>
    /// A blank title falls back to the content with newlines turned into spaces and cut by
    /// Wire.Limit to 70.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Title) ? Wire.Limit(Content.Replace('\n', ' '), 70) : Title;
}

public record PendingWrite(string Id, string Method, string Path, JsonNode? Body);

public sealed class Workspace
{
    public List<Profile> Profiles { get; set; } = [];

    public string? ActiveProfileId { get; set; }

    public List<Note> Notes { get; set; } = [];

    public List<PendingWrite> Outbox { get; set; } = [];
}

public sealed class Preferences
{
    /// <summary>
    /// Each new instance gets a fresh random GUID, so the ID only stays stable if a saved value is
    /// assigned over it.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString();

    public bool Stealth { get; set; }

    public bool HideTaskbar { get; set; } = true;

    public bool HideTray { get; set; }

    public bool HideCursor { get; set; }

    public bool ClickThrough { get; set; }

    public bool AlwaysOnTop { get; set; } = true;

    public string TranscriptCopy { get; set; } = "off";

    /// <summary>
    /// Opacity and AnswerOpacity default to 1.0 and are not range-checked here.
    /// </summary>
    public double Opacity { get; set; } = 1.0;

    public double AnswerFontSize { get; set; } = 15;

    public double AnswerOpacity { get; set; } = 1.0;

    public bool AutoAnswer { get; set; }

    public string Provider { get; set; } = "telsanor";

    public string Model { get; set; } = "";

    public string AudioSource { get; set; } = "system";

    public bool SkipSilence { get; set; } = true;

    public string AskThinking { get; set; } = "quick";
}

/// <summary>
/// The message goes to the base Exception, while Status and Code keep the numeric and text details
/// for callers to inspect.
/// </summary>
public sealed class ServiceException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;

    public string Code { get; } = code;
}
