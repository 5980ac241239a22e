/*
 * Wire helpers built around a provider contract read from an embedded resource, which supplies the
 * instruction texts and the question-detection rules. The other members trim chat history by turn
 * count and image size and format a profile as background text, which fits the background argument
 * of Instructions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeetingCopilot.Core;

public static class Wire
{
    const string ContractResource="MeetingCopilot.ProviderContract";
    static readonly JsonNode Contract=JsonNode.Parse(typeof(Wire).Assembly.GetManifestResourceStream(ContractResource)!)!;
    public static string Version=>Text(Contract,"version");
    public const string Api="https://realtime-api.example";
    public const string Account="https://portal.example/dashboard";
    public const string Upgrade="https://portal.example/dashboard/billing?plan=year";
    /// <summary>
    /// An unknown flag falls back to the contract's copilot text and then to an empty string; the
    /// background section is appended only when it is non-empty.
    /// </summary>
    public static string Instructions(string flag,string? background)=>Text(Contract["instructions"],flag,Text(Contract["instructions"],"copilot"))+(string.IsNullOrEmpty(background)?"":"\n\nBACKGROUND:\n"+background);
    public static bool LooksLikeQuestion(string text)
    {
        var q=Contract["questionRules"]!;var normalized=Regex.Replace(text.ToLowerInvariant().Replace('\u2019','\'').Replace('\u2018','\''),@"\s+"," ").Trim();
        // Only the last sentence, split after a period, question mark or exclamation mark, is
        // judged.
        var sentence=Regex.Split(normalized,@"(?<=[\.?!])\s+").LastOrDefault()??"";
        if (sentence.Split(' ',StringSplitOptions.RemoveEmptyEntries).Length<q["minWords"]!.GetValue<int>() || Regex.IsMatch(sentence,Text(q,"logistics")))return false;
        if(sentence.EndsWith('?'))return true;
        // Leading fillers such as "okay, so" are removed before matching openers, while embedded
        // phrases are still searched for in the full sentence.
        var body=Regex.Replace(sentence,@"^(?:(?:so|okay|ok|alright|all right|great|cool|right|and|well|now|next|then|um|uh)[,.]?\s+)+","");
        return Array(q,"openers").Any(v=>body==v.GetValue<string>()||body.StartsWith(v.GetValue<string>()+" ",StringComparison.Ordinal))||Array(q,"embedded").Any(v=>sentence.Contains(v.GetValue<string>(),StringComparison.Ordinal));
    }
    public static string Text(this JsonNode? node,string key,string fallback="")=>node?[key]?.GetValue<string>()??fallback;
    public static JsonArray Array(this JsonNode? node,string key)=>node?[key] as JsonArray ?? new JsonArray();
    public static string Limit(string value,int count)=>value.Length>count?value[..count]:value;
    public static int HistoryStart(IReadOnlyList<string> roles,int max=23,int block=8)
    {
        if(roles.Count<=max)return 0;
        // Rounding up to a multiple of block leaves at most max messages: with 30 roles, ideal is
        // 8, and if role 8 is an assistant turn the start moves to 9 because 22 remaining is more
        // than 16; with 24 roles it would step back to 7.
        var useful=max-block+1;var ideal=((roles.Count-max+block-1)/block)*block;var start=roles[ideal]=="assistant"?ideal+(roles.Count-ideal>useful?1:-1):ideal;
        while(start<roles.Count-1 && roles[start]=="assistant")start++;return start;
    }
    public static ChatMessage[] BoundedHistory(IEnumerable<ChatMessage> source,int imageBudget=20*1024*1024,int max=23,int block=8)
    {
        var all=source.ToArray();var selected=all[HistoryStart(all.Select(m=>m.Role).ToArray(),max,block)..];
        // The loop walks from newest to oldest, so recent images claim the budget first; sizes are
        // counted as string characters.
        for(int i=selected.Length-1;i>=0;i--){var imageBytes=selected[i].Images?.Sum(image=>(long)image.Length)??0;
            // Images over the remaining budget are dropped but the text is kept, and older,
            // smaller images may still fit.
            if(imageBytes>imageBudget)selected[i]=selected[i] with{Images=null};else imageBudget-=(int)imageBytes;}
        return selected;
    }
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
    public static string Background(Profile? p) => p is null ? "" : $"PROFILE: {p.Name}\nROLE: {p.Role}\nCOMPANY: {p.Company}\nINTERVIEW TYPE: {p.InterviewType}\n" +
        $"AGENT BEHAVIOR: {JsonSerializer.Serialize(p.AgentSettings,Json)}\nSTYLE: {p.ResponseStyle}\n" +
        $"ANSWER INSTRUCTIONS: {p.AnswerInstructions}\nCODING INSTRUCTIONS: {p.CodeInstructions}\n" +
        $"RESUME:\n{p.ResumeText}\nJOB DESCRIPTION:\n{p.JobDescription}\nINTERVIEW CONTEXT:\n{p.InterviewNotes}";
}
