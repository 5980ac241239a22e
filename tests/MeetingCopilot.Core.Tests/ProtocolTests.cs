/*
 * Checks how ProviderProtocol.Build turns a request JSON into a provider call. The request holds a
 * prompt or chat messages, a flag, a background, and an optional image and cache head. The call
 * holds the answer URL, a token-count URL with its own body, a payload with the Wire.Instructions
 * text in each provider's place, and a token estimate. The tests also cover reasoning parameters
 * per provider and model, parsing of stored reasoning and cache-lifetime policies with defaults,
 * AnswerDepth, AskThinking, and how a profile becomes the background.
 */
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core.Tests;

public class ProtocolTests
{
    const string Png = "data:image/png;base64,iVBORw0KGgo=";

    static JsonNode Prompt(string text = "What is a mutex?", string? image = null) =>
        new JsonObject { ["prompt"] = text, ["flag"] = "copilot", ["bg"] = "PROFILE: Ada", ["image"] = image };

    [Fact]
    public void Each_provider_gets_its_own_request_and_count_sibling_with_the_instructions_in_place()
    {
        var instructions = Wire.Instructions("copilot", "PROFILE: Ada");
        // The background follows the flag's instructions after a blank line and a BACKGROUND:
        // heading.
        Assert.EndsWith("\n\nBACKGROUND:\nPROFILE: Ada", instructions);

        var anthropic = ProviderProtocol.Build("anthropic", "claude-sonnet-5", Prompt(), 1000);
        Assert.Equal(("https://api.anthropic.com/v1/messages", "https://api.anthropic.com/v1/messages/count_tokens"), (anthropic.Url.ToString(), anthropic.CountUrl.ToString()));
        Assert.Equal(instructions, (string)anthropic.Payload["system"]![0]!["text"]!);
        Assert.Equal(1000, (int)anthropic.Payload["max_tokens"]!);
        // max_tokens goes only into the sent payload; the count body leaves it out.
        Assert.Null(anthropic.CountBody["max_tokens"]);

        var openAi = ProviderProtocol.Build("openai", "gpt-6-sol", Prompt(), 1000);
        Assert.Equal("https://api.openai.com/v1/responses/input_tokens", openAi.CountUrl.ToString());
        Assert.Equal(instructions, (string)openAi.Payload["instructions"]!);
        Assert.False((bool)openAi.Payload["store"]!);
        // The cache key is computed from the instructions alone, so requests with the same
        // instructions share a key.
        Assert.Equal(ProviderProtocol.PromptCacheKey(instructions), (string)openAi.Payload["prompt_cache_key"]!);

        var gemini = ProviderProtocol.Build("gemini", "gemini-3.6-flash", Prompt(), 1000);
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/gemini-3.6-flash:streamGenerateContent?alt=sse", gemini.Url.ToString());
        Assert.Equal(instructions, (string)gemini.Payload["systemInstruction"]!["parts"]![0]!["text"]!);
        // The count body wraps the request and names the model with a models/ prefix.
        Assert.Equal("models/gemini-3.6-flash", (string)gemini.CountBody["generateContentRequest"]!["model"]!);

        foreach (var (provider, model, url) in new[] { ("deepseek", "deepseek-chat", "https://api.deepseek.com/chat/completions"),
                     ("celeris", "celeris-aurora-4", "https://inference.celeris.ai/celeris-aurora-4/v1/chat/completions") })
        {
            var call = ProviderProtocol.Build(provider, model, Prompt(), 1000);
            // These two providers count on the same URL they answer on, and the instructions
            // become the first message's content.
            Assert.Equal((url, url), (call.Url.ToString(), call.CountUrl.ToString()));
            Assert.Equal(instructions, (string)call.Payload["messages"]![0]!["content"]!);
        }
    }

    [Fact]
    public void Images_take_each_providers_shape_and_DeepSeek_refuses_them()
    {
        // Each provider puts the image in its own place. It can be the first content block, or the
        // second input part after the text. It can be inline data with the MIME type taken from
        // the data URL, or the second part of the message that follows the instructions.
        Assert.Equal("image", (string)ProviderProtocol.Build("anthropic", "claude-sonnet-5", Prompt(image: Png), 100).Payload["messages"]![0]!["content"]![0]!["type"]!);
        Assert.Equal(Png, (string)ProviderProtocol.Build("openai", "gpt-6-sol", Prompt(image: Png), 100).Payload["input"]![0]!["content"]![1]!["image_url"]!);
        Assert.Equal("image/png", (string)ProviderProtocol.Build("gemini", "gemini-3.6-flash", Prompt(image: Png), 100).Payload["contents"]![0]!["parts"]![0]!["inlineData"]!["mimeType"]!);
        var celeris = ProviderProtocol.Build("celeris", "celeris-aurora-4", Prompt(image: Png), 100);
        Assert.Equal(Png, (string)celeris.Payload["messages"]![1]!["content"]![1]!["image_url"]!["url"]!);
        // An image adds exactly 4096 to the token estimate.
        Assert.Equal(ProviderProtocol.Build("celeris", "celeris-aurora-4", Prompt(), 100).Estimate + 4096, celeris.Estimate);
        // The deepseek builder refuses any image.
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("deepseek", "deepseek-chat", Prompt(image: Png), 100));
    }

    [Fact]
    public void A_chat_must_end_on_a_user_question_and_an_unknown_provider_or_model_is_refused()
    {
        JsonNode Chat(params string[] roles) => new JsonObject
        {
            ["messages"] = new JsonArray([.. roles.Select(role => (JsonNode?)new JsonObject { ["role"] = role, ["text"] = role + " turn" })]),
        };
        var chat = ProviderProtocol.Build("deepseek", "deepseek-chat", Chat("user", "assistant", "user"), 100);
        // Three chat turns plus the instruction message make four.
        Assert.Equal(4, chat.Payload["messages"]!.AsArray().Count);
        // A chat ending on an assistant turn, a system turn supplied by the caller, and a blank
        // prompt are all refused.
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("deepseek", "deepseek-chat", Chat("user", "assistant"), 100));
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("deepseek", "deepseek-chat", Chat("system", "user"), 100));
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("deepseek", "deepseek-chat", Prompt(" "), 100));
        // An unlisted provider, a model name with a space, and a model the provider does not list
        // are refused as well.
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("mistral", "large", Prompt(), 100));
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("openai", "gpt 6", Prompt(), 100));
        Assert.Throws<ArgumentException>(() => ProviderProtocol.Build("celeris", "celeris-decision-1", Prompt(), 100));
    }

    [Fact]
    public void Anthropic_splits_the_cached_transcript_head_and_can_hold_it_an_hour()
    {
        var body = Prompt("HEAD|rest of the prompt");
        body["cacheHead"] = 5;
        // cacheHead 5 splits off the first five characters, HEAD|, as a block carrying the cache
        // marker with the 1h lifetime; the rest of the prompt follows without one.
        var content = ProviderProtocol.Build("anthropic", "claude-sonnet-5", body, 100, cacheTtl: "1h").Payload["messages"]![0]!["content"]!;
        Assert.Equal(("HEAD|", "rest of the prompt"), ((string)content[0]!["text"]!, (string)content[1]!["text"]!));
        Assert.Equal("1h", (string)content[0]!["cache_control"]!["ttl"]!);
        Assert.Null(content[1]!["cache_control"]);
    }

    [Fact]
    public void Reasoning_fields_follow_the_provider_and_model_and_reach_only_the_sent_request()
    {
        var openAi = ProviderProtocol.Build("openai", "gpt-6-sol", Prompt(), 100, "balanced");
        // balanced maps to medium effort for this provider, and like max_tokens it stays out of
        // the count body.
        Assert.Equal("medium", (string)openAi.Payload["reasoning"]!["effort"]!);
        Assert.Null(openAi.CountBody["reasoning"]);
        Assert.Equal("high", (string)ProviderProtocol.Build("anthropic", "claude-opus-4-8", Prompt(), 100, "thorough").Payload["output_config"]!["effort"]!);
        Assert.Equal("MINIMAL", (string)ProviderProtocol.Build("gemini", "gemini-3.6-flash", Prompt(), 100, "instant").Payload["generationConfig"]!["thinkingConfig"]!["thinkingLevel"]!);
        Assert.Equal("disabled", (string)ProviderProtocol.ReasoningParams("anthropic", "claude-sonnet-5", "instant")!["thinking"]!["type"]!);
        Assert.Equal("LOW", (string)ProviderProtocol.ReasoningParams("gemini", "gemini-3.8-flash", "fast")!["generationConfig"]!["thinkingConfig"]!["thinkingLevel"]!);
        // ReasoningParams returns null for these models and for the default level, so nothing is
        // added to the request.
        Assert.Null(ProviderProtocol.ReasoningParams("gemini", "gemini-3.1-pro", "fast"));
        Assert.Null(ProviderProtocol.ReasoningParams("openai", "gpt-4o", "thorough"));
        Assert.Null(ProviderProtocol.ReasoningParams("openai", "gpt-6-sol", "default"));
    }

    [Fact]
    public void Stored_policies_default_what_they_do_not_recognize()
    {
        var reasoning = ProviderProtocol.ParseReasoning(JsonNode.Parse("""{"copilot":"fast","askAi":"extreme","summarizer":3}"""));
        // Unknown strings, non-string values and missing modes all read as default.
        Assert.Equal(("fast", "default", "default", "default"), (reasoning["copilot"], reasoning["askAi"], reasoning["summarizer"], reasoning["profile"]));
        var ttl = ProviderProtocol.ParseCacheTtl(JsonNode.Parse("""{"copilot":"1h","profile":"1d"}"""));
        // An unknown lifetime such as 1d reads as 5m.
        Assert.Equal(("1h", "5m"), (ttl["copilot"], ttl["profile"]));
        Assert.Equal("fast", ProviderProtocol.ReasoningLevelFor(reasoning, "copilot"));
        Assert.Equal("default", ProviderProtocol.ReasoningLevelFor(reasoning, "unknown-flag"));
        Assert.Equal("1h", ProviderProtocol.CacheTtlFor(ttl, "copilot"));
        // The ask-ai flag maps to the askAi policy key.
        Assert.Equal("askAi", ProviderProtocol.ReasoningMode("ask-ai"));
    }

    [Fact]
    public void Depth_and_the_ask_bar_choice_change_only_their_own_requests()
    {
        var request = new { prompt = "Q", flag = "copilot" };
        // Normal depth returns the request object itself, and so does any depth on an ask-ai
        // request.
        Assert.Same(request, AnswerDepth.Apply(request, "copilot", AnswerDepth.Normal));
        Assert.Same(request, AnswerDepth.Apply(request, "ask-ai", AnswerDepth.Deep));
        // Brief appends its instruction to the prompt after a blank line and returns a JSON node.
        Assert.Equal("Q\n\n" + AnswerDepth.Instruction(AnswerDepth.Brief), (string)((JsonNode)AnswerDepth.Apply(request, "copilot", AnswerDepth.Brief))["prompt"]!);

        var policy = ProviderProtocol.ParseReasoning(JsonNode.Parse("""{"askAi":"thorough","copilot":"fast"}"""));
        // An ask-ai request's own reasoning choice wins over the policy's thorough.
        Assert.Equal("balanced", AskThinking.For(policy, JsonNode.Parse("""{"flag":"ask-ai","reasoning":"balanced"}""")!));
        Assert.Equal("thorough", AskThinking.For(policy, JsonNode.Parse("""{"flag":"ask-ai","reasoning":"thorough"}""")!));
        // Without the ask-ai flag, the request's instant is ignored and the policy's copilot
        // value, fast, is used.
        Assert.Equal("fast", AskThinking.For(policy, JsonNode.Parse("""{"reasoning":"instant"}""")!));
    }

    [Fact]
    public void The_profile_becomes_the_background_of_the_instructions()
    {
        var profile = new Profile { Name = "Backend role", Company = "Acme", ResumeText = "Built a queue." };
        var instructions = Wire.Instructions("ask-ai", Wire.Background(profile));
        // The unset role still yields its line, empty after the label.
        Assert.Contains("BACKGROUND:\nPROFILE: Backend role\nROLE: \nCOMPANY: Acme", instructions);
        Assert.Contains("RESUME:\nBuilt a queue.", instructions);
        // An unknown flag falls back to the copilot instructions, and an empty background adds
        // nothing, the same as null.
        Assert.Equal(Wire.Instructions("copilot", null), Wire.Instructions("no-such-flag", ""));
    }
}
