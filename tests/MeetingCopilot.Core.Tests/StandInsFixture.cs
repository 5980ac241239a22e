using System.Net;
using System.Text.Json.Nodes;
using MeetingCopilot.Stubs;

namespace MeetingCopilot.Core.Tests;

/// <summary>An ISecretStore of the test's own, in memory.</summary>
public sealed class MemoryStore : ISecretStore
{
    public readonly Dictionary<string, byte[]> Items = new();
    public byte[]? Read(string name) => Items.GetValueOrDefault(name);
    public void Write(string name, byte[] data) => Items[name] = data;
    public void Delete(string name) => Items.Remove(name);
}

/// <summary>The stand-ins on free loopback ports, accounts taken without an emailed code, with this process's https
/// traffic sent through their proxy.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public StandIns StandIns { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        StandIns = await StandIns.Start(["--EmailVerification", "false"]);
        HttpClient.DefaultProxy = new WebProxy(StandIns.Proxy, BypassOnLocal: true);
    }

    public async Task DisposeAsync() => await StandIns.DisposeAsync();

    /// <summary>A client signed in to the server stand-in as a new account.</summary>
    public async Task<ApiClient> SignedIn()
    {
        var api = new ApiClient(new MemoryStore(), StandIns.Server.ToString());
        await SignUp(api, $"{Guid.NewGuid():N}@example.com");
        return api;
    }

    /// <summary>Signs a new account up on the client's server, then in.</summary>
    public static async Task SignUp(ApiClient api, string email)
    {
        await api.Json("POST", AuthRoutes.SignUp, new JsonObject { ["name"] = "Test", ["email"] = email, ["password"] = "correct horse" }, default);
        await api.SignIn(email, "correct horse", default);
    }

    /// <summary>The usage reports the server stand-in has taken for an account.</summary>
    public JsonReport[] Reports(string account)
    {
        var state = StandIns.State;
        lock (state.Gate)
            return [.. state.Reports.Values.Where(r => state.Leases[(string)r["id"]!].Account == account)
                .Select(r => new JsonReport((string)r["id"]!, (string)r["status"]!, (int?)r["consumed"], (int?)r["failureStatus"]))];
    }

    public record JsonReport(string Id, string Status, int? Consumed, int? FailureStatus);

    public static async Task Eventually(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 10_000) throw new TimeoutException("The condition did not come true.");
            await Task.Delay(50);
        }
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;
