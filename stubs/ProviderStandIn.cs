// Stand-in for the five model providers (api.anthropic.com, api.openai.com,
// generativelanguage.googleapis.com, api.deepseek.com, inference.celeris.ai), which can't be had here:
// each one's token count and streamed answer routes, for keys the server stand-in issued. It can't
// think, so its answer restates the first line of the last user message ("You asked: …"), a word at a
// time in that provider's event shape. It counts a token per four UTF-8 bytes of the text sent and one
// per word streamed; instructions a key has sent before are read from its cache.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Stubs;

public static class ProviderStandIn
{
    /// <summary>Each provider's error body for a key it does not take.</summary>
    static readonly Dictionary<string, string> Refusals = new()
    {
        ["anthropic"] = """{"type":"error","error":{"type":"authentication_error","message":"invalid x-api-key"}}""",
        ["openai"] = """{"error":{"message":"Incorrect API key provided.","type":"invalid_request_error","code":"invalid_api_key"}}""",
        ["gemini"] = """{"error":{"code":401,"message":"API key not valid.","status":"UNAUTHENTICATED"}}""",
        ["deepseek"] = """{"error":{"message":"Authentication fails: the api key is invalid.","type":"authentication_error"}}""",
        ["celeris"] = """{"error":{"message":"Invalid API key.","type":"invalid_auth"}}""",
    };

    public static void Map(WebApplication app, ServerState state)
    {
        // Every route here always streams, whatever the request's stream setting. The real
        // Anthropic and OpenAI endpoints return a single JSON body when streaming is off, and a
        // Gemini target that is not countTokens is streamed here whatever its method name.
        app.MapPost("/v1/messages", (HttpContext context) => Serve(context, state, "anthropic", false));
        app.MapPost("/v1/messages/count_tokens", (HttpContext context) => Serve(context, state, "anthropic", true));
        app.MapPost("/v1/responses", (HttpContext context) => Serve(context, state, "openai", false));
        app.MapPost("/v1/responses/input_tokens", (HttpContext context) => Serve(context, state, "openai", true));
        app.MapPost("/v1beta/models/{target}", (HttpContext context, string target) =>
            Serve(context, state, "gemini", target.EndsWith(":countTokens", StringComparison.Ordinal)));
        app.MapPost("/chat/completions", (HttpContext context) => Serve(context, state, "deepseek", false));
        app.MapPost("/{model}/v1/chat/completions", (HttpContext context) => Serve(context, state, "celeris", false));
    }

    static async Task Serve(HttpContext context, ServerState state, string provider, bool count)
    {
        var headers = context.Request.Headers;
        string key = provider == "anthropic" ? headers["x-api-key"].ToString() : provider == "gemini" ? headers["x-goog-api-key"].ToString()
            : headers.Authorization.ToString() is var bearer && bearer.StartsWith("Bearer ") ? bearer[7..] : "";
        bool known;
        // Only the key is checked: any model name is accepted, unlike the real providers, which
        // refuse an unknown model.
        lock (state.Gate) known = state.Credentials.Values.Any(c => c.Key is { Revoked: false } && c.Key.Provider == provider && c.Key.ApiKey == key);
        if (!known)
        {
            context.Response.StatusCode = 401;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(Refusals[provider]);
            return;
        }
        var body = (await JsonNode.ParseAsync(context.Request.Body))!;
        if (provider == "gemini" && count) body = body["generateContentRequest"]!;
        var (instructions, texts, question) = Read(provider, body);
        int total = Tokens(instructions) + texts.Sum(Tokens);
        if (count)
        {
            await context.Response.WriteAsJsonAsync(provider == "gemini" ? new { totalTokens = total } : (object)new { input_tokens = total });
            return;
        }
        bool seen;
        // Any instructions text is cached on first sight per key, with no cache_control marker or
        // minimum length needed. The real Anthropic API caches only at marked breakpoints above a
        // minimum size.
        lock (state.Gate) seen = !state.Cached.Add(key + "\n" + instructions);
        int read = seen ? Tokens(instructions) : 0, written = seen || provider != "anthropic" ? 0 : Tokens(instructions), fresh = total - read - written;
        int limit = (provider switch
        {
            "openai" => body["max_output_tokens"], "gemini" => body["generationConfig"]?["maxOutputTokens"], _ => body["max_tokens"],
        })?.GetValue<int>() ?? int.MaxValue;
        string[] words = [.. ("You asked: " + question).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(limit).Select((word, i) => i == 0 ? word : " " + word)];
        int n = words.Length;
        bool hour = provider == "anthropic" && body["system"]?[0]?["cache_control"]?["ttl"]?.GetValue<string>() == "1h";
        string id = Guid.NewGuid().ToString("N");
        IEnumerable<object> events = provider switch
        {
            "anthropic" =>
            [
                new
                {
                    type = "message_start",
                    message = new
                    {
                        id, usage = new
                        {
                            input_tokens = fresh, cache_read_input_tokens = read, cache_creation_input_tokens = written, output_tokens = 0,
                            cache_creation = new { ephemeral_5m_input_tokens = hour ? 0 : written, ephemeral_1h_input_tokens = hour ? written : 0 },
                        },
                    },
                },
                .. words.Select(word => new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = word } }),
                new { type = "message_delta", delta = new { stop_reason = "end_turn" }, usage = new { output_tokens = n } },
                new { type = "message_stop" },
            ],
            "openai" =>
            [
                .. words.Select(word => new { type = "response.output_text.delta", delta = word }),
                new
                {
                    type = "response.completed",
                    response = new
                    {
                        id, usage = new
                        {
                            input_tokens = total, input_tokens_details = new { cached_tokens = read },
                            output_tokens = n, output_tokens_details = new { reasoning_tokens = 0 },
                        },
                    },
                },
            ],
            "gemini" => words.Select((word, i) => (object)new
            {
                candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = word } } }, finishReason = i == n - 1 ? "STOP" : null } },
                usageMetadata = new { promptTokenCount = total, cachedContentTokenCount = read, candidatesTokenCount = i + 1, thoughtsTokenCount = 0 },
                responseId = id,
            }),
            _ =>
            [
                .. words.Select(word => new { id, choices = new[] { new { index = 0, delta = new { content = word } } } }),
                new
                {
                    id, choices = Array.Empty<object>(),
                    usage = provider == "deepseek"
                        ? (object)new { prompt_tokens = total, prompt_cache_hit_tokens = read, completion_tokens = n }
                        : new { prompt_tokens = total, prompt_tokens_details = new { cached_tokens = read }, completion_tokens = n },
                },
            ],
        };
        // Only data lines are written. The real Anthropic and OpenAI streams also name each event
        // with an event line, and Anthropic sends content_block_start, content_block_stop and ping
        // events, which this stub leaves out.
        context.Response.ContentType = "text/event-stream";
        foreach (object item in events)
        {
            await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(item)}\n\n");
            await context.Response.Body.FlushAsync();
        }
        if (provider is "deepseek" or "celeris") await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>A request's instructions, the texts of its turns and the first line of its last user turn, as
    /// each provider's request is shaped.</summary>
    static (string Instructions, string[] Texts, string Question) Read(string provider, JsonNode body)
    {
        var turns = (body[provider switch { "openai" => "input", "gemini" => "contents", _ => "messages" }] as JsonArray ?? [])
            .Select(m => (Role: m!["role"]!.GetValue<string>(), Text: Text(m[provider == "gemini" ? "parts" : "content"]))).ToList();
        string instructions = provider switch
        {
            "anthropic" => Text(body["system"]),
            "openai" => Text(body["instructions"]),
            "gemini" => Text(body["systemInstruction"]?["parts"]),
            _ => string.Concat(turns.Where(t => t.Role == "system").Select(t => t.Text)),
        };
        turns.RemoveAll(t => t.Role == "system");
        return (instructions, [.. turns.Select(t => t.Text)], turns.Last(t => t.Role == "user").Text.Split('\n')[0]);
    }

    /// <summary>A content field as plain text: a string, or its text blocks joined.</summary>
    static string Text(JsonNode? content) => content is JsonArray blocks
        ? string.Concat(blocks.Select(block => block?["text"]?.GetValue<string>()))
        : content?.GetValue<string>() ?? "";

    static int Tokens(string text) => (Encoding.UTF8.GetByteCount(text) + 3) / 4;
}
