// Stand-in for the product's own server (Wire.Api), which can't be had here: the account routes,
// usage, interview profiles, notes and the managed direct-provider routes, with its state in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Stubs;

/// <summary>Everything the server stand-in knows, kept in memory; one instance can outlive a restart.</summary>
public sealed class ServerState
{
    public sealed class User(string id, string email, string name, string password)
    {
        public readonly string Id = id, Email = email, Name = name;
        public string Password = password;
        public bool Verified;
    }
    public sealed class PoolKey(string provider)
    {
        public readonly string Provider = provider;
        public readonly string KeyId = Guid.NewGuid().ToString();
        public readonly string ApiKey = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        /// <summary>Set when the provider has revoked this key; its grant is then refused.</summary>
        public bool Revoked;
    }
    public sealed record Credential(string Id, string Account, PoolKey Key, string[] Models, long ExpiresAt);
    public sealed record Lease(string Id, string Account, string Provider, string Model, int Seconds);

    public const int LeaseSeconds = 300;
    /// <summary>Each model's tokens count this many times against the token allowance.</summary>
    public static readonly Dictionary<string, double> Weights = new()
    {
        ["anthropic/claude-sonnet-5"] = 3, ["anthropic/claude-haiku-5-5"] = 1, ["openai/gpt-6-luna"] = 2, ["openai/gpt-5.6-terra"] = 1,
        ["gemini/gemini-3.8-flash"] = 1, ["gemini/gemini-3.1-pro-preview"] = 4, ["deepseek/deepseek-chat"] = 1,
        ["deepseek/deepseek-reasoner"] = 2, ["celeris/celeris-gemma-4"] = 5, ["celeris/celeris-llama-4-scout"] = 2,
    };
    /// <summary>The models each provider serves: the weighted ones, and speech's.</summary>
    public static readonly Dictionary<string, string[]> Models = new(Weights.Keys.Select(key => key.Split('/'))
        .GroupBy(parts => parts[0], parts => parts[1]).ToDictionary(models => models.Key, models => models.ToArray())) { ["deepgram"] = ["nova-3"] };

    public readonly object Gate = new();
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Sessions = new();
    public readonly Dictionary<string, Dictionary<string, JsonNode>> Profiles = new();
    public readonly Dictionary<string, Dictionary<string, JsonNode>> Notes = new();
    public readonly List<PoolKey> Pool = [.. Models.Keys.SelectMany(p => new[] { new PoolKey(p), new PoolKey(p) })];
    public readonly Dictionary<string, Credential> Credentials = new();
    public readonly Dictionary<string, Lease> Leases = new();
    public readonly Dictionary<string, JsonNode> Reports = new();
    /// <summary>API keys with the instructions each has been sent, which the provider stand-ins then read from their cache.</summary>
    public readonly HashSet<string> Cached = new();
    /// <summary>The last code sent to each address, keyed by its purpose and the address ("email-verification ada@example.com").</summary>
    public readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase);
    public double TokenLimit = 100_000;
    public double SecondsLimit = 3_600;
    public bool EmailVerification = true;
    public bool PasswordReset = true;

    IEnumerable<(Lease Lease, JsonNode Report)> Reported(string account) =>
        from report in Reports.Values
        let lease = Leases.GetValueOrDefault(report["id"]!.GetValue<string>())
        where lease?.Account == account
        select (lease, report);

    public double SecondsUsed(string account) => Reported(account).Sum(p => p.Report["consumed"]?.GetValue<int>() ?? 0);

    /// <summary>The tokens the account's reports carry, each weighted by its model.</summary>
    public double TokensUsed(string account) => Reported(account).Sum(p => Weights.GetValueOrDefault($"{p.Lease.Provider}/{p.Lease.Model}")
        * new[] { "inputTokens", "cacheReadTokens", "outputTokens" }.Sum(field => p.Report[field]?.GetValue<int>() ?? 0));
}

public static class ServerStandIn
{
    static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message }, statusCode: status);

    /// <summary>Runs a route for the account the bearer token names, or answers 401.</summary>
    static RequestDelegate Signed(ServerState state, Func<HttpContext, string, JsonNode?, IResult> route) => async context =>
    {
        string header = context.Request.Headers.Authorization.ToString();
        string? account;
        lock (state.Gate) account = header.StartsWith("Bearer ") && state.Sessions.TryGetValue(header[7..], out var id) ? id : null;
        JsonNode? body = context.Request.ContentLength > 0 || context.Request.ContentType is not null
            ? await JsonNode.ParseAsync(context.Request.Body) : null;
        IResult result;
        if (account is null) result = Error(401, "UNAUTHORIZED", "Sign in first.");
        else lock (state.Gate) result = route(context, account, body);
        await result.ExecuteAsync(context);
    };

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapGet("/api/auth-config", () =>
        {
            lock (state.Gate) return Results.Json(new { emailVerification = state.EmailVerification, passwordReset = state.PasswordReset });
        });

        app.MapPost("/api/auth/sign-up/email", (JsonNode body) =>
        {
            string name = Field(body, "name"), email = Field(body, "email"), password = Field(body, "password");
            if (name.Length == 0 || email.Length == 0 || password.Length == 0) return Error(400, "INVALID_INPUT", "Name, email and password are required.");
            lock (state.Gate)
            {
                if (state.Users.ContainsKey(email)) return Error(422, "USER_ALREADY_EXISTS", "An account with this email already exists.");
                var user = state.Users[email] = new(Guid.NewGuid().ToString(), email, name, password) { Verified = !state.EmailVerification };
                if (!user.Verified) Send(state, "email-verification", email);
                return Results.Json(new { token = user.Verified ? Session(state, user) : null, user = Public(user) });
            }
        });

        app.MapPost("/api/auth/email-otp/send-verification-otp", (JsonNode body) =>
        {
            lock (state.Gate)
                if (state.Users.ContainsKey(Field(body, "email"))) Send(state, Field(body, "type"), Field(body, "email"));
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/auth/email-otp/verify-email", (JsonNode body) =>
        {
            lock (state.Gate)
            {
                if (!Redeem(state, "email-verification", body) || !state.Users.TryGetValue(Field(body, "email"), out var user))
                    return Error(400, "INVALID_OTP", "The code is wrong or already used.");
                user.Verified = true;
                return Results.Json(new { status = true, user = Public(user) });
            }
        });

        app.MapPost("/api/auth/sign-in/email", (JsonNode body) =>
        {
            string email = Field(body, "email"), password = Field(body, "password");
            if (email.Length == 0 || password.Length == 0) return Error(400, "INVALID_INPUT", "Email and password are required.");
            lock (state.Gate)
            {
                if (!state.Users.TryGetValue(email, out var user) || user.Password != password)
                    return Error(401, "INVALID_EMAIL_OR_PASSWORD", "Invalid email or password.");
                if (state.EmailVerification && !user.Verified) return Error(403, "EMAIL_NOT_VERIFIED", "Verify your email first.");
                return Results.Json(new { token = Session(state, user), user = Public(user) });
            }
        });

        app.MapPost("/api/auth/forget-password/email-otp", (JsonNode body) =>
        {
            // The same answer whether the email is known or not.
            lock (state.Gate)
                if (state.PasswordReset && state.Users.ContainsKey(Field(body, "email"))) Send(state, "forget-password", Field(body, "email"));
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/auth/email-otp/reset-password", (JsonNode body) =>
        {
            lock (state.Gate)
            {
                if (Field(body, "password").Length == 0 || !Redeem(state, "forget-password", body)) return Error(400, "INVALID_OTP", "The code is wrong or already used.");
                var user = state.Users[Field(body, "email")];
                user.Password = Field(body, "password");
                // The code proves the mailbox as well.
                user.Verified = true;
                return Results.Json(new { success = true });
            }
        });

        app.MapGet("/api/usage", Signed(state, (_, account, _) =>
        {
            double seconds = state.SecondsUsed(account), tokens = state.TokensUsed(account);
            return Results.Json(new
            {
                usage = new
                {
                    plan = "free",
                    tokens = new { limit = state.TokenLimit, used = tokens, reserved = 0, remaining = Math.Max(0, state.TokenLimit - tokens) },
                    seconds = new { limit = state.SecondsLimit, used = seconds, reserved = 0, remaining = Math.Max(0, state.SecondsLimit - seconds) },
                    resetAt = DateTimeOffset.UtcNow.Date.AddDays(7).ToString("O"),
                    modelCosts = ServerState.Weights.ToDictionary(w => w.Key, w => new { weight = w.Value }),
                },
            });
        }));

        app.MapGet("/api/interview-profiles", Signed(state, (_, account, _) =>
            Results.Json(new { profiles = Of(state.Profiles, account).Values.Select(p => p.DeepClone()).ToArray() })));
        app.MapPut("/api/interview-profiles/{id}", Signed(state, (context, account, body) =>
        {
            Of(state.Profiles, account)[(string)context.Request.RouteValues["id"]!] = body!;
            return Results.Json(new { profile = body });
        }));
        app.MapDelete("/api/interview-profiles/{id}", Signed(state, (context, account, _) =>
        {
            Of(state.Profiles, account).Remove((string)context.Request.RouteValues["id"]!);
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/notes", Signed(state, (context, account, _) =>
        {
            int limit = int.TryParse(context.Request.Query["limit"], out var l) && l > 0 ? l : 100;
            int page = int.TryParse(context.Request.Query["page"], out var p) && p > 0 ? p : 1;
            var notes = Of(state.Notes, account).Values.OrderByDescending(n => n["createdAt"]?.GetValue<string>(), StringComparer.Ordinal).ToArray();
            return Results.Json(new
            {
                notes = notes.Skip((page - 1) * limit).Take(limit).Select(n => n.DeepClone()).ToArray(),
                pagination = new { page, limit, totalPages = Math.Max(1, (notes.Length + limit - 1) / limit) },
            });
        }));
        app.MapPost("/api/notes", Signed(state, (_, account, body) =>
        {
            if (body?["id"]?.GetValue<string>() is not { Length: > 0 } id) return Error(400, "INVALID_NOTE", "A note needs an id.");
            Of(state.Notes, account)[id] = body;
            return Results.Json(new { note = body });
        }));
        app.MapDelete("/api/notes/{id}", Signed(state, (context, account, _) =>
        {
            Of(state.Notes, account).Remove((string)context.Request.RouteValues["id"]!);
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/managed/direct/credentials", Signed(state, (_, account, body) =>
        {
            string provider = body?["provider"]?.GetValue<string>() ?? "";
            var excluded = (body?["excludedKeyIds"] as JsonArray ?? []).Select(k => k?.GetValue<string>()).ToHashSet();
            var client = body?["publicKey"];
            if (!ServerState.Models.TryGetValue(provider, out var models)) return Error(400, "PROVIDER_UNAVAILABLE", "This provider is not served.");
            if (client?["kty"]?.GetValue<string>() != "EC" || client["crv"]?.GetValue<string>() != "P-256") return Error(400, "INVALID_KEY", "Send a P-256 public key.");
            var key = state.Pool.FirstOrDefault(k => k.Provider == provider && !excluded.Contains(k.KeyId));
            if (key is null) return Error(503, "NO_PROVIDER_KEY", "No provider key is available.");
            var credential = new ServerState.Credential(Guid.NewGuid().ToString(), account, key, models, DateTimeOffset.UtcNow.AddSeconds(600).ToUnixTimeSeconds());
            state.Credentials[credential.Id] = credential;
            var bundle = new JsonObject
            {
                ["id"] = credential.Id, ["keyId"] = key.KeyId, ["provider"] = provider, ["apiKey"] = key.ApiKey,
                ["expiresAt"] = credential.ExpiresAt, ["models"] = new JsonArray([.. models.Select(m => (JsonNode?)m)]),
                ["maxOutputTokens"] = 4096, ["speechLeaseSeconds"] = ServerState.LeaseSeconds,
                ["reasoning"] = new JsonObject(), ["cacheTtl"] = new JsonObject(),
            };
            return Results.Json(Seal(bundle, FromB64Url(client["x"]!.GetValue<string>()), FromB64Url(client["y"]!.GetValue<string>())));
        }));

        app.MapPost("/api/managed/direct/start", Signed(state, (_, account, body) =>
        {
            string id = body?["id"]?.GetValue<string>() ?? "", model = body?["model"]?.GetValue<string>() ?? "";
            string keyId = body?["keyId"]?.GetValue<string>() ?? "";
            var credential = state.Credentials.Values.FirstOrDefault(c => c.Account == account && c.Key.KeyId == keyId
                && c.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (credential is null)
                return Error(409, "DIRECT_CREDENTIAL_STALE", "Fetch a new provider credential.");
            if (!Guid.TryParse(id, out Guid _) || state.Leases.ContainsKey(id)) return Error(400, "INVALID_LEASE", "Send a new lease id.");
            if (!credential.Models.Contains(model)) return Error(400, "MODEL_UNAVAILABLE", "Choose a model enabled for your plan.");
            bool speech = credential.Key.Provider == "deepgram";
            double left = speech ? state.SecondsLimit - state.SecondsUsed(account) : state.TokenLimit - state.TokensUsed(account);
            if (left <= 0) return Error(402, "WEEKLY_LIMIT", "The free allowance is used up until it resets.");
            int seconds = speech ? (int)Math.Min(ServerState.LeaseSeconds, left) : 0;
            state.Leases[id] = new(id, account, credential.Key.Provider, model, seconds);
            return Results.Json(new { id, seconds, maxOutputTokens = 4096, available = left });
        }));

        app.MapPost("/api/managed/direct/status", Signed(state, (_, account, body) =>
        {
            string id = body?["id"]?.GetValue<string>() ?? "";
            if (!state.Leases.TryGetValue(id, out var lease) || lease.Account != account) return Error(404, "LEASE_UNKNOWN", "No such lease.");
            return Results.Json(new { id, lease.Seconds, status = state.Reports.TryGetValue(id, out var report) ? report["status"]!.GetValue<string>() : "active" });
        }));

        app.MapPost("/api/managed/direct/report", Signed(state, (_, account, body) =>
        {
            string id = body?["id"]?.GetValue<string>() ?? "";
            if (!state.Leases.TryGetValue(id, out var lease) || lease.Account != account) return Error(404, "LEASE_UNKNOWN", "No such lease.");
            // Recorded once per id: a report sent again after a lost answer counts once.
            state.Reports.TryAdd(id, body!);
            return Results.Json(new { ok = true });
        }));
    }

    static string Field(JsonNode? body, string key) => body?[key]?.GetValue<string>() ?? "";

    static string Session(ServerState state, ServerState.User user)
    {
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        state.Sessions[token] = user.Id;
        return token;
    }

    static object Public(ServerState.User user) => new { id = user.Id, email = user.Email, name = user.Name };

    /// <summary>Sends a new six-digit code: the stand-in's mail outbox is its output, and the code is kept to be checked.</summary>
    static void Send(ServerState state, string type, string email)
    {
        string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        state.Codes[$"{type} {email}"] = code;
        Console.WriteLine($"mail {email} {code}");
    }

    /// <summary>Takes the body's code once, when it is the last one sent to its email for that purpose.</summary>
    static bool Redeem(ServerState state, string type, JsonNode body)
    {
        string key = $"{type} {Field(body, "email")}";
        return state.Codes.TryGetValue(key, out var code) && code == Field(body, "otp") && state.Codes.Remove(key);
    }

    static Dictionary<string, JsonNode> Of(Dictionary<string, Dictionary<string, JsonNode>> all, string account) =>
        all.TryGetValue(account, out var items) ? items : all[account] = new();

    static byte[] FromB64Url(string text) =>
        Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4));

    internal static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Seals the bundle to the client's P-256 key: raw ECDH secret, AES-GCM, tag after the ciphertext.</summary>
    public static JsonObject Seal(JsonNode bundle, byte[] x, byte[] y)
    {
        using var client = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] key = server.DeriveRawSecretAgreement(client.PublicKey), iv = RandomNumberGenerator.GetBytes(12);
        byte[] clear = Encoding.UTF8.GetBytes(bundle.ToJsonString()), wire = new byte[clear.Length + 16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(iv, clear, wire.AsSpan(0, clear.Length), wire.AsSpan(clear.Length), Encoding.ASCII.GetBytes("ric-managed-session:v1"));
        var q = server.ExportParameters(false).Q;
        return new JsonObject
        {
            ["version"] = 1,
            ["serverPublicKey"] = new JsonObject { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = B64Url(q.X!), ["y"] = B64Url(q.Y!) },
            ["iv"] = Convert.ToBase64String(iv),
            ["ciphertext"] = Convert.ToBase64String(wire),
        };
    }
}
