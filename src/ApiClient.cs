/*
 * Holds one HttpClient to the server and the bearer token from sign-in. Every server call goes
 * through Json, which attaches the token when one is held and turns any non-success status into a
 * ServiceException carrying the server's code and message. SignIn and SignOut both reset the
 * token, User and Usage together and reconfigure Direct with the user id, or with an empty one.
 * Direct is created around this client and disposed with it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingCopilot.Core;

/// <summary>
/// The session with the product's server: sign-in, its JSON calls, the account's usage and the
/// managed provider credentials that <see cref="Direct"/> leases under it.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;
    private string? token;

    public ApiClient(ISecretStore storage, string api = Wire.Api)
    {
        http = new HttpClient { BaseAddress = new Uri(api) };
        Direct = new DirectProviders(this, storage, null!);
    }

    public DirectProviders Direct { get; }

    public Account? User { get; private set; }

    public UsageSnapshot? Usage { get; private set; }

    /// <summary>
    /// Base64url without padding, for example "+/=" becomes "-_" with the trailing '=' dropped.
    /// </summary>
    public static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 6-character input gives (4 - 2) % 4 = 2 '=' characters, and an
        // 8-character input gives none.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    public async Task SignIn(string email, string password, CancellationToken ct)
    {
        // The email is checked first, and the first problem found becomes the exception message
        // before any request is sent.
        string? problem = AuthRules.EmailProblem(email) ?? AuthRules.PasswordProblem(password);
        if (problem is not null)
        {
            throw new ArgumentException(problem);
        }
        // Clearing first means the sign-in request carries no earlier token, and a failed sign-in
        // leaves the client signed out.
        SignOut();
        JsonNode session = await Json("POST", AuthRoutes.SignIn, new JsonObject { ["email"] = email.Trim(), ["password"] = password }, ct);
        // The user is parsed before the token is stored, so a response without a user throws and
        // leaves no partial session.
        Account user = session["user"].Deserialize<Account>(Wire.Json) ?? throw new InvalidDataException("Invalid sign-in response.");
        token = Wire.Text(session, "token");
        User = user;
        Direct.Configure(user.Id);
    }

    public void SignOut()
    {
        token = null;
        User = null;
        Usage = null;
        Direct.Configure("");
    }

    public async Task<JsonNode> Json(string method, string path, JsonNode? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        string text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            JsonNode? error = null;
            // An empty or non-JSON error body is ignored, and the exception falls back to
            // HTTP_ERROR and the reason phrase.
            try { error = text.Length > 0 ? JsonNode.Parse(text) : null; } catch (JsonException) { }
            throw new ServiceException((int)response.StatusCode, Wire.Text(error, "code", "HTTP_ERROR"), Wire.Text(error, "message", response.ReasonPhrase ?? "The server refused the request."));
        }
        // An empty body becomes an empty object, so callers always get a node to index.
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!;
    }

    public async Task EnsureManaged(CancellationToken ct)
    {
        if (User is null)
        {
            throw new ServiceException(401, "UNAUTHORIZED", "Sign in to use managed providers.");
        }
        // Fetched once per session. SignOut clears it, so the next session refetches it.
        Usage ??= UsageSnapshot.Parse(await Json("GET", "/api/usage", null, ct));
    }

    public Task<JsonNode> ManagedJson(string path, object body, CancellationToken ct) =>
        Json("POST", path, JsonSerializer.SerializeToNode(body, Wire.Json), ct);

    public Task<SpeechLease> SpeechTicket(CancellationToken ct) => Direct.StartSpeech(ct);

    public void Dispose()
    {
        Direct.Dispose();
        http.Dispose();
    }
}
