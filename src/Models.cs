/*
 * Plain data types for accounts, announcements, chat messages and interview profiles, where a
 * profile bundles the candidate's context and agent settings and is serialized with Wire's shared
 * JSON options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public record Account(string Id,string Email,string Name);
public record Announcement(string Id,string Title,string Body,bool Dismissable,string CtaLabel,string CtaUrl);
public record ChatMessage(string Role,string Text,string[]? Images=null);
public record AgentSettings(string Role="interviewee",string AnswerFormat="answer-only",string Tone="natural",string Length="balanced",string Language="");
public sealed class Profile
{
    public string Id{get;set;}=Guid.NewGuid().ToString();
    public string Name{get;set;}="My interview";
    public string InterviewType{get;set;}="General";
    public string? Role{get;set;}
    public string? Company{get;set;}
    public string ResponseStyle{get;set;}="Concise and conversational";
    public string? AnswerInstructions{get;set;}
    public string? CodeInstructions{get;set;}
    public string? InterviewNotes{get;set;}
    public string? ResumeText{get;set;}
    public string? ResumeFileName{get;set;}
    public string? JobDescription{get;set;}
    public AgentSettings AgentSettings{get;set;}=new();
    public JsonNode? ContextChat{get;set;}
    public JsonNode? ContextDraft{get;set;}
    public JsonNode? ResumeAttachment{get;set;}
    /// <summary>
    /// Timestamps are stored as round-trip ISO 8601 strings in UTC and are set when the object is
    /// constructed.
    /// </summary>
    public string CreatedAt{get;set;}=DateTimeOffset.UtcNow.ToString("O");
    public string UpdatedAt{get;set;}=DateTimeOffset.UtcNow.ToString("O");
    public bool IsDefault{get;set;}
    /// <summary>
    /// Deep copy by JSON round trip: the setters run after the constructor, so the copy keeps this
    /// Id and these timestamps and gets its own JsonNode trees.
    /// </summary>
    public Profile Copy()=>JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(this,Wire.Json),Wire.Json)!;
    /// <summary>
    /// Wherever a profile is converted to a string, its name is shown.
    /// </summary>
    public override string ToString()=>Name;
}
