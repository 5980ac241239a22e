using System.Net;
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

/// <summary>The stand-ins on free loopback ports, with this process's https traffic sent through their proxy.</summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public StandIns StandIns { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        StandIns = await StandIns.Start();
        HttpClient.DefaultProxy = new WebProxy(StandIns.Proxy, BypassOnLocal: true);
    }

    public async Task DisposeAsync() => await StandIns.DisposeAsync();

    /// <summary>A client signed in to the server stand-in as a new account.</summary>
    public async Task<ApiClient> SignedIn()
    {
        var api = new ApiClient(new MemoryStore(), StandIns.Server.ToString());
        await api.SignIn($"{Guid.NewGuid():N}@example.com", "correct horse", default);
        return api;
    }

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
