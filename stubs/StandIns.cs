// Starts the stand-ins on loopback: the product's server over plain HTTP, a TLS endpoint for the
// speech and model providers and the update feed (certificate in certs/, key beside the app), and the
// CONNECT proxy that leads every https host to that endpoint.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MeetingCopilot.Stubs;

public sealed class StandIns : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly ConnectProxy proxy;

    private StandIns(WebApplication app, ConnectProxy proxy, ServerState state, FeedState feed)
    {
        this.app = app;
        this.proxy = proxy;
        State = state;
        Feed = feed;
    }

    public ServerState State { get; }
    public FeedState Feed { get; }
    public Uri Server => new(app.Urls.First(url => url.StartsWith("http:", StringComparison.Ordinal)));
    public Uri Proxy => new($"http://127.0.0.1:{proxy.Port}");

    /// <summary>Ports, the feed's release and the account flow come from settings (ServerPort, TlsPort, ProxyPort:
    /// 0 picks a free one; FeedVersion; FeedLifetimeHours; EmailVerification and PasswordReset, on unless set
    /// false). A state handed in carries on where an earlier run stopped, settings included.</summary>
    public static async Task<StandIns> Start(string[]? args = null, ServerState? state = null)
    {
        var builder = WebApplication.CreateBuilder(args ?? []);
        builder.Logging.ClearProviders();
        var settings = builder.Configuration;
        using var certificate = X509Certificate2.CreateFromPem(Resource("stub.pem"), Resource("stub.key"));
        var tls = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, settings.GetValue("ServerPort", 0));
            kestrel.Listen(IPAddress.Loopback, settings.GetValue("TlsPort", 0), listen => listen.UseHttps(tls));
        });
        var app = builder.Build();
        app.UseWebSockets();
        state ??= new ServerState
        {
            EmailVerification = settings.GetValue("EmailVerification", true), PasswordReset = settings.GetValue("PasswordReset", true),
        };
        var signer = ECDsa.Create();
        signer.ImportFromPem(Resource("feed.key"));
        var feed = new FeedState(settings["FeedVersion"] ?? "1.1.0", TimeSpan.FromHours(settings.GetValue("FeedLifetimeHours", 24.0)), signer);
        ServerStandIn.Map(app, state);
        SpeechStandIn.Map(app, state);
        ProviderStandIn.Map(app, state);
        FeedStandIn.Map(app, feed);
        await app.StartAsync();
        int tlsPort = new Uri(app.Urls.First(url => url.StartsWith("https:", StringComparison.Ordinal))).Port;
        return new StandIns(app, new ConnectProxy(settings.GetValue("ProxyPort", 0), tlsPort), state, feed);
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdown() => app.WaitForShutdownAsync();

    private static string Resource(string name)
    {
        using var reader = new StreamReader(typeof(StandIns).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    public async ValueTask DisposeAsync()
    {
        proxy.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
