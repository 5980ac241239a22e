// The stand-ins for the servers and providers MeetingCopilot.Core talks to, which can't be had here.
// Run: dotnet run --project stubs -- --ServerPort 5080 --ProxyPort 5480 (0 or nothing picks free ports).
using MeetingCopilot.Stubs;

await using var standIns = await StandIns.Start(args);
Console.WriteLine($"server {standIns.Server}");
Console.WriteLine($"proxy {standIns.Proxy}");
Console.WriteLine($"feed key {standIns.Feed.PublicKey}");
await standIns.WaitForShutdown();
