/*
 * Obtains short-lived provider keys from the managed backend, calls the provider hosts directly
 * with them, and queues usage reports for the backend. GetCredential sends an ephemeral P-256
 * public key and opens the sealed reply with the private half. The result is cached per provider
 * until it nears expiry. Each call is first authorized by the backend through Authorize, then sent
 * through Fetch. Outcomes go through Queue into a per-account persisted store, which Flush drains
 * in order. All shared state sits under the gate lock, and Configure must set an account before
 * any report is kept. A ten-second timer drops expired keys and retries the flush.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace MeetingCopilot.Core;

public sealed partial class DirectProviders : IDisposable
{
    private readonly ApiClient api;
    private readonly ISecretStore storage;
    private readonly HttpClient http;
    /// <summary>
    /// Guards the dictionaries, owner, allowance, session and disposed; Monitor is re-entrant, so
    /// Forget and ClearKeys can lock it again while it is held.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One live credential per provider name; removed entries are disposed so their key bytes are
    /// zeroed.
    /// </summary>
    private readonly Dictionary<string, Credential> credentials = new();
    /// <summary>
    /// Per-provider time before which Ready refuses calls with a 503.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> cooldowns = new();
    /// <summary>
    /// Pending usage reports keyed by report Id, so re-queuing the same Id replaces the entry;
    /// Authorize stops new work once 100 are waiting.
    /// </summary>
    private readonly Dictionary<string, DirectReport> reports = new();
    /// <summary>
    /// Serializes credential fetches, so concurrent callers after the first find its cached result
    /// instead of requesting another key.
    /// </summary>
    private readonly SemaphoreSlim credentialGate = new(1, 1);
    /// <summary>
    /// Lets only one Flush pass send reports at a time.
    /// </summary>
    private readonly SemaphoreSlim reportGate = new(1, 1);
    private readonly Timer timer;
    /// <summary>
    /// Cancelled and replaced by Clear, which stops flushes and speech starts that still hold the
    /// previous token.
    /// </summary>
    private CancellationTokenSource session = new();
    /// <summary>
    /// Empty means no account, in which case Queue and Persist do nothing.
    /// </summary>
    private string owner = "";
    /// <summary>
    /// Last non-negative "available" figure from an authorization; null makes Ample fall back to
    /// the usage snapshot, and 0 is set after a hard refusal.
    /// </summary>
    private double? allowance;
    private bool disposed;
    internal DirectProviders(ApiClient api, ISecretStore storage, HttpMessageHandler providerHandler)
    {
        this.api = api;
        this.storage = storage;
        // The default handler follows no redirects and keeps no cookies; each request may run for
        // up to 180 seconds.
        http = new HttpClient(providerHandler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(180) };
        // First tick after 10 seconds, then every 10 seconds.
        timer = new Timer(_ =>
        {
            lock (gate)
            {
                // Checked under the lock so a tick racing Dispose touches no released state.
                if (disposed)
                {
                    return;
                }
                Expire();
            }
            // Started outside the lock and not awaited; Flush takes its own locks.
            _ = Flush();
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }
    /// <summary>
    /// The hex SHA-256 of the account gives each account its own store name without putting the
    /// account text into that name.
    /// </summary>
    private string StoreName => $"direct-reports-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)))}";
    internal void Configure(string account)
    {
        lock (gate)
        {
            // Reconfiguring the same account keeps its state; any other value first runs Clear,
            // which persists the old queue under the old store name while owner is still set.
            if (owner == (account ?? ""))
            {
                return;
            }
            Clear();
            owner = account ?? "";
            if (owner.Length == 0)
            {
                return;
            }
            try
            {
                // A missing store is read as an empty list.
                byte[]? bytes = storage.Read(StoreName) ?? "[]"u8.ToArray();
                foreach (DirectReport report in JsonSerializer.Deserialize<DirectReport[]>(bytes, Wire.Json) ?? [])
                {
                    // Only entries with a GUID Id and a known status are kept, up to 100.
                    if (Guid.TryParse(report.Id, out _) && report.Status is "complete" or "cancelled" or "pending" && reports.Count < 100)
                    {
                        reports[report.Id] = report;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }
        _ = Flush();
    }
    /// <summary>
    /// Callers hold gate; the whole queue is rewritten, so the store always mirrors the in-memory
    /// reports.
    /// </summary>
    private void Persist()
    {
        if (owner.Length > 0)
        {
            storage.Write(StoreName, JsonSerializer.SerializeToUtf8Bytes(reports.Values, Wire.Json));
        }
    }
    /// <summary>
    /// Sends the queued reports one at a time and removes each only after the backend accepts it.
    /// The first failure or cancellation ends the pass and leaves the rest queued.
    /// </summary>
    private async Task Flush()
    {
        CancellationToken ct;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            ct = session.Token;
        }
        try
        {
            await reportGate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            string account;
            DirectReport[] pending;
            lock (gate)
            {
                account = owner;
                // A snapshot lets sending run without holding the lock; reports queued during the
                // pass wait for the next one.
                pending = reports.Values.ToArray();
            }
            foreach (DirectReport report in pending)
            {
                await api.ManagedJson("/api/managed/direct/report", report, ct);
                lock (gate)
                {
                    // If the account changed while a send was in flight, the pass stops without
                    // touching the new account's queue.
                    if (owner != account)
                    {
                        return;
                    }
                    reports.Remove(report.Id);
                    // A failed write is ignored; the in-memory removal still stands.
                    try { Persist(); } catch { }
                }
            }
        }
        catch
        {
            // Unsent reports stay queued for the next flush.
        }
        finally
        {
            reportGate.Release();
        }
    }
    internal void ClearKeys()
    {
        lock (gate)
        {
            foreach (Credential credential in credentials.Values)
            {
                credential.Dispose();
            }
            credentials.Clear();
        }
    }
    /// <summary>
    /// Persists first, while owner still names the old account, then cancels its session token and
    /// drops keys, cooldowns, reports and allowance.
    /// </summary>
    internal void Clear()
    {
        lock (gate)
        {
            try { Persist(); } catch { }
            session.Cancel();
            session.Dispose();
            session = new();
            ClearKeys();
            cooldowns.Clear();
            reports.Clear();
            owner = "";
            allowance = null;
        }
    }
    private void Expire()
    {
        // ToArray materializes the expired keys before Forget removes entries from the dictionary
        // being scanned.
        foreach (string provider in credentials.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            .Select(p => p.Key).ToArray())
        {
            Forget(provider);
        }
    }
    private void Forget(string provider)
    {
        lock (gate)
        {
            if (credentials.Remove(provider, out Credential? credential))
            {
                credential.Dispose();
            }
        }
    }
    /// <summary>
    /// The account recorded when the work began must still be the current one, so a late report
    /// never lands in another account's queue.
    /// </summary>
    private void Queue(DirectReport report, string account)
    {
        lock (gate)
        {
            if (owner != account || owner.Length == 0 || disposed)
            {
                return;
            }
            reports[report.Id] = report;
            try { Persist(); } catch { }
        }
        _ = Flush();
    }
    /// <summary>
    /// A cached key is reused only with more than 30 seconds left and a KeyId not in excluded.
    /// Otherwise a fresh ephemeral key pair is sent and the backend's sealed bundle is opened with
    /// it.
    /// </summary>
    private async Task<Credential> GetCredential(string provider, string[] excluded, CancellationToken ct)
    {
        await api.EnsureManaged(ct);
        await credentialGate.WaitAsync(ct);
        try
        {
            lock (gate)
            {
                if (credentials.TryGetValue(provider, out Credential? cached) &&
                    cached.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30 && !excluded.Contains(cached.KeyId))
                {
                    return cached;
                }
            }
            using var pair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            ECParameters exported = pair.ExportParameters(false);
            JsonNode sealedBundle = await api.ManagedJson("/api/managed/direct/credentials", new
            {
                provider,
                excludedKeyIds = excluded,
                publicKey = new { kty = "EC", crv = "P-256", x = ApiClient.B64Url(exported.Q.X!), y = ApiClient.B64Url(exported.Q.Y!), ephemeral = true }
            }, ct);
            JsonNode bundle = ManagedEnvelope.Open(sealedBundle, pair);
            byte[] secret = Encoding.UTF8.GetBytes(Wire.Text(bundle, "apiKey"));
            // Blanks apiKey in the bundle node once its bytes are taken.
            bundle["apiKey"] = "";
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            try
            {
                ct.ThrowIfCancellationRequested();
                var item = new Credential
                {
                    Id = Wire.Text(bundle, "id"), KeyId = Wire.Text(bundle, "keyId"), Provider = Wire.Text(bundle, "provider"),
                    Key = secret, Expires = bundle["expiresAt"]!.GetValue<long>(),
                    Models = JsonSerializer.Deserialize<string[]>(bundle["models"])!,
                    Output = bundle["maxOutputTokens"]!.GetValue<int>(), Seconds = bundle["speechLeaseSeconds"]!.GetValue<int>(),
                    Reasoning = ProviderProtocol.ParseReasoning(bundle["reasoning"]),
                    CacheTtl = ProviderProtocol.ParseCacheTtl(bundle["cacheTtl"])
                };
                // Rejects a mismatched provider, non-GUID ids, keys outside 1..8192 bytes, output
                // caps outside 128..32768, speech seconds outside 1..300, more than 200 models,
                // and expiry outside (now, now+901]. With now = 1000, expiry 1901 passes and 1902
                // fails.
                bool invalid = item.Provider != provider || !Guid.TryParse(item.Id, out _) || !Guid.TryParse(item.KeyId, out _)
                    || secret.Length is < 1 or > 8192 || item.Expires <= now || item.Expires > now + 901 || item.Output is < 128 or > 32768
                    || item.Seconds is < 1 or > 300 || item.Models.Length > 200;
                if (invalid)
                {
                    throw new InvalidDataException("Invalid direct provider credential.");
                }
                lock (gate)
                {
                    // Rechecked under the lock so nothing is cached after the caller gave up.
                    ct.ThrowIfCancellationRequested();
                    // Disposes the provider's previous credential before the new one takes its
                    // place.
                    Forget(provider);
                    credentials[provider] = item;
                }
                return item;
            }
            catch
            {
                // On any failure the key bytes are zeroed and nothing is cached.
                CryptographicOperations.ZeroMemory(secret);
                throw;
            }
        }
        finally
        {
            credentialGate.Release();
        }
    }
    /// <summary>
    /// The model must be enabled on the credential, and fewer than 100 reports may be pending. The
    /// backend then starts the request under the given id or a new GUID. For providers other than
    /// deepgram, a non-negative "available" value refreshes allowance.
    /// </summary>
    private async Task<JsonNode> Authorize(Credential credential, string model, int input, CancellationToken ct, string? id = null)
    {
        if (!credential.Models.Contains(model))
        {
            throw new ServiceException(400, "MODEL_UNAVAILABLE", "Choose a model enabled for your plan.");
        }
        lock (gate)
        {
            if (reports.Count >= 100)
            {
                throw new IOException("Reconnect to send pending usage reports before starting more requests.");
            }
        }
        JsonNode authorization = await api.ManagedJson("/api/managed/direct/start", new
        {
            id = id ?? Guid.NewGuid().ToString(), keyId = credential.KeyId, model, inputTokens = input
        }, ct);
        if (credential.Provider != "deepgram" && UsageSnapshot.Number(authorization["available"]) is double available && available >= 0)
        {
            lock (gate)
            {
                allowance = available;
            }
        }
        return authorization;
    }
    internal void ResetAllowance()
    {
        lock (gate)
        {
            allowance = null;
        }
    }
    /// <summary>
    /// True only when a remaining balance and the provider/model cost are both known and remaining
    /// ≥ 4 × (input + output + 32) × weight. For example, input 1000, output 968 and weight 0.5
    /// need 4000.
    /// </summary>
    private bool Ample(string provider, string model, int input, int output)
    {
        double? remaining;
        lock (gate)
        {
            remaining = allowance;
        }
        UsageSnapshot? snapshot = api.Usage;
        // Without an authorization figure, the snapshot's remaining tokens plus available credit
        // are used.
        remaining ??= snapshot is { } usage ? usage.Tokens.Remaining + usage.Tokens.CreditAvailable : (double?)null;
        return remaining is double available && snapshot?.ModelCosts.TryGetValue($"{provider}/{model}", out ModelCost cost) == true
            && available >= 4d * (input + output + 32d) * cost.Weight;
    }
    private async Task<HttpResponseMessage> Fetch(Uri url, Credential credential, JsonNode payload, CancellationToken ct)
    {
        // An unlisted provider maps to an empty host, so no URL can match.
        string host = credential.Provider switch
        {
            "anthropic" => "api.anthropic.com", "openai" => "api.openai.com",
            "gemini" => "generativelanguage.googleapis.com", "deepseek" => "api.deepseek.com",
            "celeris" => "inference.celeris.ai", "deepgram" => "api.deepgram.com", _ => ""
        };
        // Requires https, the exact host, the default port and no user info.
        if (url.Scheme != "https" || url.Host != host || !url.IsDefaultPort || url.UserInfo.Length > 0)
        {
            throw new InvalidDataException("Untrusted provider endpoint.");
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
        // The key is read under gate, the same lock its zeroing runs under.
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();
            string secret = Encoding.UTF8.GetString(credential.Key);
            if (credential.Provider == "gemini") { request.Headers.Add("x-goog-api-key", secret); }
            else if (credential.Provider == "anthropic") { request.Headers.Add("x-api-key", secret); request.Headers.Add("anthropic-version", "2026-10-21"); }
            else { request.Headers.Authorization = new(credential.Provider == "deepgram" ? "Token" : "Bearer", secret); }
        }
        // Returns once headers arrive; the caller reads and disposes the response.
        return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }
    private void Ready(string provider)
    {
        lock (gate)
        {
            if (cooldowns.TryGetValue(provider, out DateTimeOffset until) && until > DateTimeOffset.UtcNow)
            {
                // The seconds are rounded up, so 2.1 seconds left reads "Retry in 3 seconds".
                throw new ServiceException(503, "PROVIDER_COOLDOWN",
                    $"The provider is rate limited. Retry in {(int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds)} seconds.");
            }
        }
    }
    private void Cooldown(string provider, ProviderFailure failure)
    {
        // Only a positive retry hint sets a cooldown, replacing any earlier one.
        if (failure.RetrySeconds > 0)
        {
            lock (gate)
            {
                cooldowns[provider] = DateTimeOffset.UtcNow.AddSeconds(failure.RetrySeconds);
            }
        }
    }
    private async Task<int> Count(ProviderCall call, Credential key, CancellationToken ct)
    {
        // Counting gets 15 seconds at most, on top of the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using HttpResponseMessage response = await Fetch(call.CountUrl, key, call.CountBody, deadline.Token);
        if (!response.IsSuccessStatusCode)
        {
            ProviderFailure failure = await ProviderFailure.Read(response, ct);
            Cooldown(key.Provider, failure);
            throw new ServiceException(502, failure.Rotate ? "PROVIDER_COUNT_CREDENTIAL" : "COUNT_FAILED", "The provider could not count this request.");
        }
        JsonNode? counted = await response.Content.ReadFromJsonAsync<JsonNode>(deadline.Token);
        // gemini reports totalTokens and the others input_tokens; a count below 1 is rejected.
        int? total = (key.Provider == "gemini" ? counted?["totalTokens"] : counted?["input_tokens"])?.GetValue<int>();
        return total is >= 1
            ? total.Value : throw new InvalidDataException("Invalid provider token count.");
    }
    private static int Accepted(JsonNode authorization, string id)
    {
        // The authorization must echo the same GUID id and carry a maxOutputTokens cap within
        // 128..32768, which is returned.
        if (!Guid.TryParse(id, out _) || Wire.Text(authorization, "id", "") != id ||
            authorization["maxOutputTokens"]?.GetValue<int>() is not int capped ||
            capped is < 128 or > 32768)
        {
            throw new InvalidDataException("Invalid direct authorization.");
        }
        return capped;
    }
    private sealed class OverlapRefused : Exception
    {
        /// <summary>
        /// Carries the refusing exception as its inner exception.
        /// </summary>
        public OverlapRefused(Exception reason) : base("The usage check did not accept this request.", reason) { }
    }
    private static bool HardRefusal(ServiceException e)
    {
        // A stale-credential error is never a hard refusal, even with a listed status.
        return e.Code != "DIRECT_CREDENTIAL_STALE"
            && e.Status is 400 or 401 or 402 or 403 or 503;
    }
    private void Refused(string provider, Exception e)
    {
        // A stale credential is dropped so the next GetCredential fetches a new one.
        if (e is ServiceException { Code: "DIRECT_CREDENTIAL_STALE" })
        {
            Forget(provider);
        }
        if (e is ServiceException fatal && HardRefusal(fatal))
        {
            lock (gate)
            {
                // Zero allowance makes Ample fail for any positive cost weight until an
                // authorization or ResetAllowance replaces it.
                allowance = 0;
            }
        }
    }
    public async Task Warm(string provider, CancellationToken ct)
    {
        // Prefetches a credential; any failure is ignored, and the real call retries.
        try
        {
            await GetCredential(provider, [], ct);
        }
        catch
        {
        }
    }
    public async Task<SpeechLease> StartSpeech(CancellationToken cancellation)
    {
        CancellationToken shutdown;
        string account;
        lock (gate)
        {
            shutdown = session.Token;
            account = owner;
        }
        // Combines shutdown, the caller's token and a 30-second limit for the whole exchange.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown, cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        CancellationToken ct = deadline.Token;
        List<string> excluded = [];
        // Up to three keys are tried. A stale credential is fetched again without exclusion, and a
        // grant failure marked Rotate excludes that KeyId from later requests.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Ready("deepgram");
            Credential key = await GetCredential("deepgram", [.. excluded], ct);
            // Backend authorization and the provider grant start together, saving a round trip.
            Task<JsonNode> pending = Authorize(key, "nova-3", 0, ct);
            Task<HttpResponseMessage> granting = Fetch(
                new Uri("https://api.deepgram.com/v1/auth/grant"), key, new JsonObject(), ct);
            JsonNode authorization;
            try
            {
                authorization = await pending;
            }
            catch (Exception error)
            {
                // The grant task is already running, so it is handed to Drop before retrying or
                // rethrowing.
                Drop(granting);
                if (error is ServiceException { Code: "DIRECT_CREDENTIAL_STALE" })
                {
                    Forget("deepgram");
                    continue;
                }
                throw;
            }
            string id = Wire.Text(authorization, "id");
            int seconds = authorization["seconds"]?.GetValue<int>() ?? 0;
            bool issued = false;
            int? failureStatus = null;
            try
            {
                if (!Guid.TryParse(id, out _) || seconds is < 1 or > 300)
                {
                    Drop(granting);
                    throw new InvalidDataException("Invalid speech authorization.");
                }
                using HttpResponseMessage response = await granting;
                if (!response.IsSuccessStatusCode)
                {
                    failureStatus = (int)response.StatusCode;
                    ProviderFailure failure = await ProviderFailure.Read(response, ct);
                    Cooldown("deepgram", failure);
                    if (failure.Rotate)
                    {
                        excluded.Add(key.KeyId);
                        Forget("deepgram");
                        continue;
                    }
                    throw new IOException("Deepgram could not issue a temporary token. Check grant permissions and provider availability.");
                }
                JsonNode body = await response.Content.ReadFromJsonAsync<JsonNode>(ct);
                string token = Wire.Text(body, "access_token");
                // Accepts 1..8192 characters in exactly three dot-separated parts, using only
                // ASCII letters, digits, '-', '.' and '_'; "a.b.c" passes and "a.b" fails.
                if (token.Length is < 1 or > 8192 || token.Split('.').Length != 3 ||
                    token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
                {
                    throw new InvalidDataException("Invalid temporary transcription token.");
                }
                // Checked after validation so no lease is returned past the deadline.
                ct.ThrowIfCancellationRequested();
                issued = true;
                return new SpeechLease(id, token, seconds, account);
            }
            finally
            {
                // Also runs on continue, so every authorized attempt that yields no lease is
                // reported cancelled, with the provider status when one was seen.
                if (!issued && Guid.TryParse(id, out _))
                {
                    Queue(new(id, "cancelled", FailureStatus: failureStatus), account);
                }
            }
        }
        throw new IOException("No Deepgram pool key could issue a temporary token.");
    }
    public Task CheckSpeech(SpeechLease lease, CancellationToken ct)
    {
        return api.ManagedJson("/api/managed/direct/status", new { id = lease.Id }, ct);
    }
    public void FinishSpeech(SpeechLease lease, long bytes, string reference)
    {
        string account = lease.Account;
        // Bytes are clamped to 0..Seconds × BytesPerSecond and rounded up to whole seconds: on a
        // 60-second lease, 2.5 seconds of audio bills 3, and anything beyond 60 bills 60.
        Queue(new DirectReport(lease.Id, "complete", (int)Math.Ceiling(Math.Clamp(bytes, 0, lease.Seconds * (long)SilenceGate.BytesPerSecond) / (double)SilenceGate.BytesPerSecond),
            ProviderRequestId: ProviderProtocol.Reference(reference)), account);
    }
    /// <summary>
    /// Only the first call does anything; Clear persists and cancels before the session and the
    /// HTTP client are released.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            timer.Dispose();
            Clear();
            session.Dispose();
            http.Dispose();
        }
    }
    /// <summary>
    /// Expires is in Unix seconds; Dispose zeroes only the key bytes.
    /// </summary>
    private sealed class Credential : IDisposable
    {
        public required string Id;
        public required string KeyId;
        public required string Provider;
        public required byte[] Key;
        public required long Expires;
        public required string[] Models;
        public required int Output;
        public required int Seconds;
        /// <summary>
        /// Empty unless the bundle supplies values.
        /// </summary>
        public IReadOnlyDictionary<string, string> Reasoning = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, string> CacheTtl = new Dictionary<string, string>();
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Key);
        }
    }
}
