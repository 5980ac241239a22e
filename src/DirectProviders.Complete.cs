/*
 * Complete streams one answer from a provider under a leased pool key, with up to three attempts.
 * Each attempt takes a credential that excludes keys already failed, builds the call, counts its
 * input, may start sending early, then authorizes the spend and reads the SSE stream through
 * AnswerStream. Every attempt that sent or authorized queues a report, either complete or
 * cancelled, under the account read at the start. Drop disposes responses nobody will read, and
 * AnswerStream maps each provider's token fields to one shape.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

public sealed partial class DirectProviders
{
    /// <summary>
    /// Sends a built answer request to the provider under a managed credential and streams the answer's
    /// pieces to <paramref name="text"/>: the input is counted, checked against the usage balance under a
    /// new lease and reported with the provider's token counts when the answer ends.
    /// </summary>
    public async Task<TokenUsage> Complete(string provider, string model, JsonNode request, Action<string> text, CancellationToken ct)
    {
        CancellationToken shutdown;
        string account;
        // The session token and owner are read once under the gate, so this call's reports go to
        // the account that started it even if the owner changes meanwhile.
        lock (gate)
        {
            shutdown = session.Token;
            account = owner;
        }
        // Cancelling either the session's token or the caller's token stops the whole call.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown, ct);
        ct = linked.Token;
        string flag = Wire.Text(request, "flag", "copilot");
        List<string> excluded = [];
        // The excluded key ids accumulate, so each retry asks for a different key. Only a count
        // credential error, a stale authorization without an early send, or a provider failure
        // marked Rotate leads to another attempt.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Ready(provider);
            Credential key = await GetCredential(provider, [.. excluded], ct);
            string level = AskThinking.For(key.Reasoning, request);
            string cacheTtl = ProviderProtocol.CacheTtlFor(key.CacheTtl, flag);
            ProviderCall call = ProviderProtocol.Build(provider, model, request, key.Output, level, cacheTtl);
            int input;
            try
            {
                // Providers without a count endpoint are estimated from the request itself.
                input = call.CountUrl == call.Url ? call.Estimate : await Count(call, key, ct);
            }
            catch (ServiceException error) when (error.Code == "PROVIDER_COUNT_CREDENTIAL")
            {
                excluded.Add(key.KeyId);
                Forget(provider);
                continue;
            }
            string id = Guid.NewGuid().ToString();
            Stopwatch clock = Stopwatch.StartNew();
            // With balance to spare, the provider request goes out while the usage check runs.
            Task<HttpResponseMessage>? sending = Ample(provider, model, input, key.Output)
                ? Fetch(call.Url, key, call.Payload, ct) : null;
            JsonNode authorization;
            try
            {
                authorization = await Authorize(key, model, input, ct, id);
            }
            catch (Exception error)
            {
                // The early request is dropped before deciding what to throw. If it was already in
                // flight and the call was not cancelled, OverlapRefused ends the call with no
                // retry.
                Drop(sending);
                Refused(provider, error);
                if (sending is not null && !ct.IsCancellationRequested)
                {
                    throw new OverlapRefused(error);
                }
                // A stale credential is retried only when nothing was sent early.
                if (error is ServiceException { Code: "DIRECT_CREDENTIAL_STALE" })
                {
                    continue;
                }
                throw;
            }
            var answer = new AnswerStream(provider);
            int? failureStatus = null;
            int? firstToken = null;
            bool complete = false;
            // The local function reads the answer's fields when called, so a cancelled report
            // carries whatever counts had arrived by then.
            DirectReport Report(string status) => new(id, status,
                InputTokens: answer.Input, OutputTokens: answer.Output, ProviderRequestId: ProviderProtocol.Reference(answer.Id),
                FailureStatus: failureStatus, CacheReadTokens: answer.CacheRead, CacheWriteTokens: answer.CacheWrite,
                ReasoningTokens: answer.Reasoning, CacheWrite1hTokens: answer.CacheWrite1h, Mode: ProviderProtocol.ReasoningMode(flag),
                ReasoningLevel: level, FirstTokenMs: firstToken, DurationMs: ProviderProtocol.Millis(clock));
            try
            {
                // When the request was sent early it keeps key.Output. Otherwise the payload is
                // rebuilt only if the authorized cap is lower, for example a cap of 512 against a
                // key limit of 1024.
                int cap = Accepted(authorization, id);
                if (sending is null)
                {
                    if (cap < key.Output)
                    {
                        call = ProviderProtocol.Build(provider, model, request, cap, level, cacheTtl);
                    }
                    // Restarting the clock makes duration and first-token time run from the actual
                    // send. In the early-send case the clock also covers the authorization.
                    clock.Restart();
                    sending = Fetch(call.Url, key, call.Payload, ct);
                }
                using HttpResponseMessage response = await sending;
                // The failure's cooldown is applied first. With Rotate set, the key is excluded
                // and the loop continues, and the finally below still queues a cancelled report
                // carrying failureStatus.
                if (!response.IsSuccessStatusCode)
                {
                    failureStatus = (int)response.StatusCode;
                    ProviderFailure failure = await ProviderFailure.Read(response, ct);
                    Cooldown(provider, failure);
                    if (failure.Rotate)
                    {
                        excluded.Add(key.KeyId);
                        Forget(provider);
                        continue;
                    }
                    throw new ServiceException(502, "PROVIDER_FAILED", "The provider could not answer this request.");
                }
                using Stream stream = await response.Content.ReadAsStreamAsync(ct);
                // Reading stops at the event that marks Done, so anything after it is not read.
                await foreach (string data in SseReader.Read(stream, ct))
                {
                    string? piece = answer.Read(data);
                    if (!string.IsNullOrEmpty(piece))
                    {
                        firstToken ??= ProviderProtocol.Millis(clock);
                        text(piece);
                    }
                    if (answer.Done)
                    {
                        break;
                    }
                }
                // A stream that ends without its end marker counts as a failure, and the finally
                // reports it as cancelled.
                if (!answer.Done)
                {
                    throw new IOException("The provider's answer stream ended early.");
                }
                // Set before queueing, so the finally does not add a second, cancelled report.
                complete = true;
                Queue(Report("complete"), account);
                return answer.Usage;
            }
            finally
            {
                if (!complete)
                {
                    Drop(sending);
                    Queue(Report("cancelled"), account);
                }
            }
        }
        throw new IOException("No provider pool key could answer this request.");
    }

    /// <summary>Disposes the provider's response once it arrives, when nothing will read it.</summary>
    private static void Drop(Task<HttpResponseMessage>? sending)
    {
        // Only a successful response has anything to dispose. Faulted or cancelled sends, and a
        // null task, are left alone.
        sending?.ContinueWith(t => { if (t.IsCompletedSuccessfully) { t.Result.Dispose(); } }, TaskScheduler.Default);
    }

    /// <summary>The token counts, reference and end of one provider's answer stream, read event by event.</summary>
    private sealed class AnswerStream(string provider)
    {
        public int Input;
        public int Output;
        public int CacheRead;
        public int CacheWrite;
        public int CacheWrite1h;
        public int? Reasoning;
        public string? Id;
        public bool Done;
        public TokenUsage Usage => new(Input, Output, CacheRead, CacheWrite, Reasoning, CacheWrite1h);

        private static int Tokens(JsonNode? value)
        {
            // A missing field counts as 0. GetValue throws if the field is not an int.
            return value?.GetValue<int>() ?? 0;
        }

        /// <summary>Reads one event's data and returns the answer text it carries, if any.</summary>
        public string? Read(string data)
        {
            // The [DONE] sentinel is not JSON, so it is checked before parsing, and only for the
            // two providers that end their streams with it.
            if (provider is "deepseek" or "celeris" && data == "[DONE]")
            {
                Done = true;
                return null;
            }
            JsonNode? item = JsonNode.Parse(data);
            string type = item?["type"] is JsonValue kind ? kind.GetValue<string>() : "";
            JsonNode? usage;
            switch (provider)
            {
                case "anthropic":
                    if (type == "message_start")
                    {
                        usage = item!["message"]?["usage"];
                        Id = Wire.Text(item["message"], "id", "");
                        CacheRead = Tokens(usage?["cache_read_input_tokens"]);
                        CacheWrite = Tokens(usage?["cache_creation_input_tokens"]);
                        CacheWrite1h = Tokens(usage?["cache_creation"]?["ephemeral_1h_input_tokens"]);
                        // Input includes cache writes but not cache reads, for example 100
                        // input_tokens plus 400 written gives 500. Output is replaced by each
                        // message_delta's total rather than added to.
                        Input = Tokens(usage?["input_tokens"]) + CacheWrite;
                    }
                    Output = type == "message_delta" ? Tokens(item!["usage"]?["output_tokens"]) : Output;
                    Done |= type == "message_stop";
                    return type == "content_block_delta" && Wire.Text(item!["delta"], "type", "") == "text_delta"
                        ? Wire.Text(item["delta"], "text", "") : null;
                case "openai":
                    if (type == "response.completed")
                    {
                        usage = item!["response"]?["usage"];
                        Id = Wire.Text(item["response"], "id", "");
                        CacheRead = Tokens(usage?["input_tokens_details"]?["cached_tokens"]);
                        // Input here excludes cached tokens, for example 1200 input_tokens with
                        // 1000 cached gives 200. Reasoning stays null when the provider leaves it
                        // out.
                        Input = Tokens(usage?["input_tokens"]) - CacheRead;
                        Output = Tokens(usage?["output_tokens"]);
                        Reasoning = usage?["output_tokens_details"]?["reasoning_tokens"]?.GetValue<int>();
                        Done = true;
                    }
                    return type == "response.output_text.delta" ? Wire.Text(item, "delta", "") : null;
                case "gemini":
                    // Every chunk carrying usageMetadata overwrites the counts, so the last
                    // chunk's totals win. Done follows the first finishReason, and thought parts
                    // are left out of the returned text.
                    JsonNode? candidate = Wire.Array(item, "candidates").FirstOrDefault();
                    if ((usage = item?["usageMetadata"]) is not null)
                    {
                        Id = Wire.Text(item, "responseId", "");
                        CacheRead = Tokens(usage["cachedContentTokenCount"]);
                        Input = Tokens(usage["promptTokenCount"]) - CacheRead;
                        Reasoning = usage["thoughtsTokenCount"]?.GetValue<int>();
                        // Output adds thoughts to candidates, for example 30 + 20 = 50. An absent
                        // thoughts count adds 0.
                        Output = Tokens(usage["candidatesTokenCount"]) + (Reasoning ?? 0);
                    }
                    Done |= candidate?["finishReason"] is JsonValue;
                    return string.Concat(Wire.Array(candidate?["content"], "parts")
                        .Where(part => part?["thought"]?.GetValue<bool>() != true).Select(part => Wire.Text(part, "text", "")));
                default:
                    if ((usage = item?["usage"]) is JsonObject)
                    {
                        Id = Wire.Text(item, "id", "");
                        // One provider reports cache hits in a top-level field and the rest under
                        // prompt_tokens_details. On this path Done is set only by [DONE].
                        CacheRead = Tokens(provider == "deepseek" ? usage["prompt_cache_hit_tokens"] : usage["prompt_tokens_details"]?["cached_tokens"]);
                        Input = Tokens(usage["prompt_tokens"]) - CacheRead;
                        Output = Tokens(usage["completion_tokens"]);
                        Reasoning = usage["completion_tokens_details"]?["reasoning_tokens"]?.GetValue<int>();
                    }
                    // A usage-only chunk has no choices, so it returns an empty string and no text
                    // is emitted.
                    return Wire.Text(Wire.Array(item, "choices").FirstOrDefault()?["delta"], "content", "");
            }
        }
    }
}
