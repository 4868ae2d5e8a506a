// Stand-in for the servers that okxWorker talks to and that can't be had here, in one program:
// - the Pub/Sub service on localhost:8085 (HTTP/2 without TLS; point PUBSUB_EMULATOR_HOST at it);
// - the commanding server: each standard-input line that is not JSON is published to topic clientQ,
//   and every message published to topic serverQ is printed on standard output;
// - the market feed on ws://localhost:6789: each standard-input line that starts with { is sent as
//   it is to every connected client.
// It keeps serving when its standard input ends.
using Microsoft.AspNetCore.Server.Kestrel.Core;
using StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(8085, o => o.Protocols = HttpProtocols.Http2);
    kestrel.ListenLocalhost(6789, o => o.Protocols = HttpProtocols.Http1);
});
builder.Services.AddGrpc();
builder.Services.AddSingleton<PubSub>();

var app = builder.Build();
var feed = new MarketFeed();
app.UseWebSockets();
app.MapGrpcService<PublisherService>();
app.MapGrpcService<SubscriberService>();
app.Map("/", async context =>
{
    if (context.WebSockets.IsWebSocketRequest)
        await feed.Serve(await context.WebSockets.AcceptWebSocketAsync());
    else
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
});

await app.StartAsync();
Console.WriteLine("Stand-in server: Pub/Sub on localhost:8085, market feed on ws://localhost:6789.");

var pubsub = app.Services.GetRequiredService<PubSub>();
string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.StartsWith('{'))
        await feed.Broadcast(line);
    else if (line != "")
        pubsub.Publish(PubSub.ClientTopic, new[] { new Google.Cloud.PubSub.V1.PubsubMessage { Data = Google.Protobuf.ByteString.CopyFromUtf8(line) } });
}
await app.WaitForShutdownAsync();
