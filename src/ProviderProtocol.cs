namespace MeetingCopilot.Core;

using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// The model providers the relay can talk to, and the request shape each one expects.
///
/// These are constructed for the real APIs rather than passed through, so no client-supplied
/// endpoint or header is ever honored. Two requests are built per call: the one being sent and
/// a sibling that asks the provider for a token count.
/// </summary>
public static partial class ProviderProtocol
{
    /// <summary>
    /// The roles an answer can be reasoned about per. Unset ones use the provider's own default,
    /// so an account nobody has tuned behaves exactly as it did before this existed.
    /// </summary>
    public static readonly string[] ReasoningModes = ["copilot", "askAi", "summarizer", "profile"];

    // Translated per provider.
    private static readonly string[] ReasoningLevels =
        ["default", "instant", "fast", "balanced", "thorough"];

    // How long a cached prefix survives after its last use.
    private static readonly string[] CacheTtls = ["5m", "1h"];

    /// <summary>Checks the stored reasoning policy, defaulting anything unrecognized.</summary>
    public static Dictionary<string, string> ParseReasoning(JsonNode? value) => ReasoningModes.ToDictionary(
        mode => mode,
        mode => value is JsonObject policy
            && policy[mode] is JsonValue level
            && level.TryGetValue<string>(out string? text) && ReasoningLevels.Contains(text)
                ? text
                : "default");

    /// <summary>The optimization the account wants for a surface, judged from the request flag.</summary>
    public static string ReasoningLevelFor(IReadOnlyDictionary<string, string>? policy, string flag) =>
        policy is not null && ReasoningMode(flag) is { } mode && policy.TryGetValue(mode, out string? level)
            ? level
            : "default";

    /// <summary>Which surface a provider-bound request is for.</summary>
    public static string? ReasoningMode(string flag) => flag switch
    {
        "copilot" => "copilot",
        "ask-ai" => "askAi",
        "summarizer" => "summarizer",
        "profile-context" => "profile",
        _ => null,
    };

    /// <summary>Elapsed milliseconds, capped at ten minutes.</summary>
    public static int Millis(Stopwatch clock) => (int)Math.Min(600_000L, clock.ElapsedMilliseconds);

    /// <summary>Checks the stored cache policy, defaulting anything unrecognized.</summary>
    public static Dictionary<string, string> ParseCacheTtl(JsonNode? value) => ReasoningModes.ToDictionary(
        mode => mode,
        mode => value is JsonObject policy
            && policy[mode] is JsonValue ttl
            && ttl.TryGetValue<string>(out string? text) && CacheTtls.Contains(text)
                ? text
                : "5m");

    /// <summary>How long the account wants the cached context held for a surface.</summary>
    public static string CacheTtlFor(IReadOnlyDictionary<string, string>? policy, string flag) =>
        policy is not null && ReasoningMode(flag) is { } mode && policy.TryGetValue(mode, out string? ttl)
            && CacheTtls.Contains(ttl)
                ? ttl
                : "5m";

    /// <summary>
    /// The provider's own dial for how much an answer is deliberated before it is written, across
    /// both of its representations. Only names the provider understands are ever produced, each
    /// for the models documented to accept them; everything else keeps the model's default.
    /// </summary>
    public static JsonObject? ReasoningParams(string provider, string model, string level)
    {
        // The model patterns are lowercase, so lowering the name first makes the matching
        // case-insensitive.
        string name = model.ToLowerInvariant();
        // Only the four explicit levels produce fields. "default" and anything unrecognized add
        // nothing to the request.
        if (level is not ("instant" or "fast" or "balanced" or "thorough"))
        {
            return null;
        }
        // Anthropic handles instant through its own mapping; every other provider treats instant
        // as fast.
        if (level == "instant" && provider == "anthropic") { return AnthropicInstant(name); }
        if (level == "instant") { level = "fast"; }

        string effort = level switch { "fast" => "low", "balanced" => "medium", _ => "high" };
        if (provider == "openai" && OpenAiEffortModels().IsMatch(name))
        {
            return new JsonObject { ["reasoning"] = new JsonObject { ["effort"] = effort } };
        }

        if (provider == "anthropic" && AnthropicEffortModels().IsMatch(name))
        {
            return new JsonObject { ["output_config"] = new JsonObject { ["effort"] = effort } };
        }

        if (provider == "gemini")
        {
            // Flash keeps the dimension its own API documents; Pro has no dialing at all.
            string? gemini = GeminiMinimalModels().IsMatch(name) ? "MINIMAL" : GeminiLowModels().IsMatch(name) ? "LOW" : null;
            if (gemini is null) { return null; }
            return new JsonObject
            {
                ["generationConfig"] = new JsonObject
                {
                    ["thinkingConfig"] = new JsonObject { ["thinkingLevel"] = level == "fast" ? gemini : level == "balanced" ? "MEDIUM" : "HIGH" },
                },
            };
        }
        return null;
    }

    /// <summary>
    /// The instant setting for Anthropic models: a thinking mode for the models that name one,
    /// otherwise the lowest effort where the model accepts an effort at all.
    /// </summary>
    private static JsonObject? AnthropicInstant(string id)
    {
        // These are exact ids only; any other id falls through to the checks below.
        if (id is "claude-sonnet-5" or "claude-opus-5" or "claude-haiku-5-5")
        {
            return ThinkingConfig("disabled", effort: true);
        }
        if (id == "claude-sonnet-5-5")
        {
            return ThinkingConfig("between_tools", effort: true);
        }
        // These ids get thinking disabled with no effort field.
        if (id is "claude-sonnet-4-6" or "claude-opus-4-6" or "claude-opus-4-7" or "claude-opus-4-8")
        {
            return ThinkingConfig("disabled", false);
        }
        // Other effort-capable models fall back to the lowest effort.
        if (AnthropicEffortModels().IsMatch(id))
        {
            return new JsonObject { ["output_config"] = new JsonObject { ["effort"] = "low" } };
        }
        return null;
    }

    private static void Merge(JsonObject target, JsonObject? fields)
    {
        // Each value is cloned because a JsonNode can have only one parent, and attaching the same
        // node twice would throw. Existing keys in the target are overwritten.
        if (fields is not null) { foreach ((string key, JsonNode? value) in fields) { target[key] = value?.DeepClone(); } }
    }

    /// <summary>Builds the request and its token-count sibling, throwing <see cref="ArgumentException"/> for an invalid one.</summary>
    /// <param name="cacheTtl">
    /// How long Anthropic is asked to hold the cached context: the ephemeral default of five
    /// minutes, or the longer one-hour window. The other providers take no per-request setting.
    /// </param>
    /// <param name="reasoning">The account's reasoning level, translated by <see cref="ReasoningParams"/>;
    /// the default asks nothing.</param>
    public static ProviderCall Build(
        string provider,
        string model,
        JsonNode body,
        int output,
        string reasoning = "default",
        string cacheTtl = "5m")
    {
        JsonObject? reasoningFields = ReasoningParams(provider, model, reasoning);
        // && binds tighter than ||, so the celeris pattern is checked only for celeris. A celeris
        // model must still pass the general pattern as well.
        if (provider is not ("anthropic" or "openai" or "gemini" or "deepseek" or "celeris") || !ModelPattern().IsMatch(model) || provider == "celeris" && !CelerisModelPattern().IsMatch(model))
        {
            throw new ArgumentException("Invalid provider or model.");
        }
        // This measures UTF-16 characters of the serialized JSON: 24 × 1024 × 1024 = 25,165,824.
        if (body.ToJsonString().Length > 24 * 1024 * 1024)
        {
            throw new ArgumentException("Completion request is too large.");
        }
        // A chat request carries its whole conversation. Anything without one is the legacy single
        // completion for calls asked without any history at all.
        bool chat = Wire.Array(body, "messages").Count > 0;
        // A chat keeps only its last 24 messages and drops the older ones. A legacy call becomes a
        // single user message built from prompt and image.
        ChatMessage[] messages = !chat
            ? [new(
                "user",
                Wire.Text(body, "prompt", "").Trim(),
                Images(body["image"]))]
            : [.. Wire.Array(body, "messages").TakeLast(24).Select(m => new ChatMessage(
                Wire.Text(m, "role", ""),
                Wire.Text(m, "text", ""),
                Images(m?["images"])))];
        // Only user and assistant turns are sent, and the conversation has to end with a user question.
        if (messages.Any(m => m.Role is not "user" and not "assistant" || m.Text.Length > 200_000)
            || messages[^1].Role != "user" || string.IsNullOrWhiteSpace(messages[^1].Text))
        {
            throw new ArgumentException("Finish the conversation with a user question.");
        }

        string instructions = Wire.Instructions(Wire.Text(body, "flag", "copilot"),
            Wire.Text(body, "bg", "").Trim());
        // This is a rough estimate: UTF-8 bytes of the instructions plus the role/text JSON, plus
        // 128. For example, 1,000 instruction bytes and 500 JSON bytes give 1,628. Images are not
        // counted here.
        int tokens = Encoding.UTF8.GetByteCount(instructions
            + JsonSerializer.Serialize(messages.Select(m => new { m.Role, m.Text }))) + 128;
        bool hasImages = messages.Any(m => (m.Images?.Length ?? 0) > 0);
        // The head applies only to a legacy prompt, and must fall strictly inside the text so that
        // both halves are non-empty. With a 10,000 character prompt and cacheHead 6,000, the
        // blocks are [0..6000) and [6000..10000); 0 or 10,000 disables the split.
        int head = !chat && body["cacheHead"] is JsonValue cacheHead && cacheHead.TryGetValue<int>(out int offset)
            && offset > 0 && offset < messages[0].Text.Length ? offset : 0;

        if (provider == "deepseek")
        {
            // DeepSeek's API is plain text only, so an image would be ignored without the asker
            // ever knowing. Refusing is more useful than silently dropping what was attached.
            if (hasImages)
            {
                throw new ArgumentException(
                    "DeepSeek models cannot read screenshots. Choose Claude, OpenAI or Gemini to send an image.");
            }

            JsonNode deepSeekBody = SerializeRequest(new
            {
                model,
                messages = new[] { new { role = "system", content = instructions } }
                    .Concat(messages.Select(m => new { role = m.Role, content = m.Text })).ToArray(),
                stream = true,
                stream_options = new { include_usage = true },
                max_tokens = output,
            });
            Uri deepSeekUri = new("https://api.deepseek.com/chat/completions");
            // The count body is a clone so that the two requests share no nodes. hasImages is
            // always false here, since images were refused above.
            return new ProviderCall(deepSeekUri, deepSeekUri, deepSeekBody, deepSeekBody.DeepClone(), tokens, hasImages);
        }

        if (provider == "celeris")
        {
            // Images go in the chat completions format, and each one adds a fixed amount to the estimate.
            JsonNode gemmaBody = SerializeRequest(new
            {
                model,
                messages = new object[] { new { role = "system", content = instructions } }
                    .Concat(messages.Select(m => (object)new
                    {
                        role = m.Role,
                        content = m.Role == "user" && (m.Images?.Length ?? 0) > 0
                            ? new object[] { new { type = "text", text = m.Text } }.Concat(
                                m.Images!.Select(image => (object)new { type = "image_url", image_url = new { url = image } })).ToArray()
                            : (object)m.Text,
                    })).ToArray(),
                stream = true,
                stream_options = new { include_usage = true },
                max_tokens = output,
            });
            // The celeris pattern limits the model to lowercase letters, digits, dots and hyphens,
            // which then go into the path as they stand.
            Uri uri = new($"https://inference.celeris.ai/{model}/v1/chat/completions");
            // Each image adds a fixed 4,096 to the estimate, so two images give tokens + 8,192.
            // The image flag is always false for this provider.
            return new ProviderCall(uri, uri, gemmaBody, gemmaBody.DeepClone(), tokens + 4096 * messages.Sum(m => m.Images?.Length ?? 0), false);
        }

        if (provider == "anthropic")
        {
            // The instructions open every call with the same prefix, so they carry a cache breakpoint.
            // A chat's last message carries the second one; screenshots come before a message's text.
            object ephemeral = cacheTtl == "1h"
                ? new { type = "ephemeral", ttl = "1h" }
                : new { type = "ephemeral" };
            // When a transcript head was sent, the composed user message reaches the model as two
            // content blocks: the first ends exactly on that prefix and carries the breakpoint.
            JsonNode raw = SerializeRequest(new
            {
                model,
                system = new object[] { new { type = "text", text = instructions, cache_control = ephemeral } },
                messages = messages.Select((m, index) =>
                {
                    // Images are attached to user turns only; any images on assistant turns are
                    // not sent.
                    string[] images = m.Role == "user" ? m.Images ?? [] : [];
                    IEnumerable<object> pictures = images.Select(image =>
                    {
                        // Every image already matched this pattern in Images, so group 1 is the
                        // media type and group 2 the base64 data. Case is kept as sent.
                        Match part = ImagePattern().Match(image);
                        return new { type = "image", source = new { type = "base64", media_type = part.Groups[1].Value, data = part.Groups[2].Value } };
                    });
                    // The head split and the chat breakpoint never coincide because head is 0 for
                    // chats. Together with the system block, at most two breakpoints are sent.
                    IEnumerable<object> body = head > 0 && index == 0
                        ? new object[]
                        {
                            new { type = "text", text = m.Text[..head], cache_control = ephemeral },
                            new { type = "text", text = m.Text[head..] },
                        }
                        : chat && index == messages.Length - 1
                            ? new[] { new { type = "text", text = m.Text, cache_control = ephemeral } }
                            : new[] { new { type = "text", text = m.Text } };
                    // Screenshots come before a message's text blocks.
                    return new { role = m.Role, content = pictures.Concat(body).ToArray() };
                }),
            });
            // raw stays the count body, without max_tokens, stream or reasoning fields.
            JsonNode anthropic = raw.DeepClone();
            anthropic["max_tokens"] = output;
            anthropic["stream"] = true;
            // The reasoning fields go to the sent request only; the count request stays as built.
            Merge((JsonObject)anthropic, reasoningFields);
            return new ProviderCall(
                new Uri("https://api.anthropic.com/v1/messages"),
                new Uri("https://api.anthropic.com/v1/messages/count_tokens"),
                anthropic, raw, tokens, hasImages);
        }
        if (provider == "gemini")
        {
            // Gemini's own prefix cache is an explicit resource rather than a per-request setting.
            // Implicit caching still applies: consecutive calls open with the same system
            // instruction, so the shared prefix is served at the discounted rate.
            IEnumerable<object> contents = messages.Select(m => new { role = m.Role == "assistant" ? "model" : "user",
                parts = (m.Images ?? [])
                    .Select(image =>
                    {
                        Match part = ImagePattern().Match(image);
                        object inline = new { mimeType = part.Groups[1].Value, data = part.Groups[2].Value };
                        return (object)new { inlineData = inline };
                    }).Append(new { text = m.Text }).ToArray() });
            JsonNode gemini = SerializeRequest(new
            {
                contents,
                systemInstruction = new { parts = new[] { new { text = instructions } } },
                generationConfig = new { maxOutputTokens = output },
            });
            // The count body is cloned here, before the reasoning fields are merged, so the count
            // request never carries a thinkingConfig. It is then wrapped under
            // generateContentRequest with a "models/" prefixed model field.
            JsonNode geminiBody = gemini.DeepClone();
            geminiBody["model"] = "models/" + model;
            // Only the generationConfig subtree of the reasoning fields is merged, alongside
            // maxOutputTokens, and only into the sent request.
            Merge((JsonObject)gemini["generationConfig"]!, reasoningFields?["generationConfig"] as JsonObject);
            string geminiBase = "https://generativelanguage.googleapis.com/v1beta/models/"
                + Uri.EscapeDataString(model);
            Uri geminiGenerate = new(geminiBase + ":streamGenerateContent?alt=sse");
            Uri geminiCount = new(geminiBase + ":countTokens");
            return new ProviderCall(geminiGenerate, geminiCount,
                gemini, new JsonObject { ["generateContentRequest"] = geminiBody }, tokens, hasImages);
        }
        // Only openai reaches this point, since every other provider has already returned.
        IEnumerable<object> inputMessages = messages.Select(m => new
        {
            role = m.Role,
            content = (object)(m.Role == "user" && (m.Images ?? []).Length > 0
                ? new object[] { new { type = "input_text", text = m.Text } }.Concat(
                    m.Images!.Select(image => new { type = "input_image", image_url = image })).ToArray()
                : m.Text),
        });
        // The backend stores every response unless it is told not to.
        JsonNode openAi = SerializeRequest(new { model, input = inputMessages, instructions });
        // The clone is taken before store, stream, the output limit, the cache key and reasoning
        // are added, so the count request carries only model, input and instructions.
        JsonNode openAiBody = openAi.DeepClone();
        openAiBody["store"] = false;
        openAiBody["stream"] = true;
        // The prefix shared by a session is long enough to cache on its own. This just keys the
        // cache so that concurrent sessions each keep theirs rather than evicting one another.
        openAiBody["max_output_tokens"] = output;
        // Identical instructions always give the same key.
        openAiBody["prompt_cache_key"] = PromptCacheKey(instructions);
        Merge((JsonObject)openAiBody, reasoningFields);
        return new ProviderCall(new Uri("https://api.openai.com/v1/responses"),
            new Uri("https://api.openai.com/v1/responses/input_tokens"),
            openAiBody, openAi, tokens, hasImages);
    }

    private static string[] Images(JsonNode? value)
    {
        IEnumerable<string> values = value is JsonArray array
            ? array.Select(v => v?.GetValue<string>() ?? "")
            : value is JsonValue ? [value.GetValue<string>()] : [];
        // Each data URL may be at most 8,388,608 characters. Entries that fail the pattern are
        // dropped without error, and at most the first four valid images are kept.
        return values.Where(v => v.Length <= 8_388_608 && ImagePattern().IsMatch(v)).Take(4).ToArray();
    }

    /// <summary>A stable cache key derived from the instructions a prefix opens with.</summary>
    public static string PromptCacheKey(string instructions) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(instructions))).Substring(0, 32);

    /// <summary>A conversation or knowledge-base identifier that is safe to use as a provider reference.</summary>
    public static string? Reference(string? value) => value is not null && ReferencePattern().IsMatch(value) ? value : null;

    [GeneratedRegex("^(?:gpt-6-(?:astra|luna|sol)|gpt-6\\.1-sol|gpt-5\\.6-(?:sol|terra|luna))$")]
    private static partial Regex OpenAiEffortModels();

    [GeneratedRegex("^(?:gemini-3\\.6-flash|gemini-3\\.5-flash-lite|gemini-3\\.1-flash-lite|gemini-3-flash-preview)$")]
    private static partial Regex GeminiMinimalModels();

    [GeneratedRegex("^(?:gemini-3\\.8-flash|gemini-3\\.1-pro-preview)$")]
    private static partial Regex GeminiLowModels();

    /// <summary>
    /// Any claude family id ending in -5 matches, with an optional numeric suffix, such as
    /// claude-sonnet-5-5.
    /// </summary>
    [GeneratedRegex("^(?:claude-(?:opus|sonnet|haiku|fable|mythos)-5(?:-\\d+)?|claude-opus-4-[678]|claude-sonnet-4-6)$")]
    private static partial Regex AnthropicEffortModels();

    [GeneratedRegex("^[\\w.:-]{1,200}$")]
    private static partial Regex ReferencePattern();

    /// <summary>
    /// The lookahead rejects any model whose name contains "decision" anywhere after the prefix.
    /// </summary>
    [GeneratedRegex("^celeris-(?!.*decision)[a-z0-9]+(?:[.-][a-z0-9]+)*$")]
    private static partial Regex CelerisModelPattern();

    /// <summary>
    /// A model must start with a letter or digit and be at most 160 characters long.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._:-]{0,159}$")]
    private static partial Regex ModelPattern();

    [GeneratedRegex("^data:(image/(?:png|jpe?g|webp|gif));base64,([a-zA-Z0-9+/=]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ImagePattern();

    internal static JsonObject ThinkingConfig(string type, bool effort = true)
    {
        JsonObject value = new() { ["thinking"] = new JsonObject { ["type"] = type } };
        // The effort flag defaults to true, which adds a high effort alongside the thinking type.
        if (effort) { value["output_config"] = new JsonObject { ["effort"] = "high" }; }
        return value;
    }

    internal static JsonNode SerializeRequest(object value) => JsonSerializer.SerializeToNode(value, Wire.Json)!;
}
