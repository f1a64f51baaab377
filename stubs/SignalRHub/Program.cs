/*
 * Stand-in for the SignalR hub that the game server's plug-in feeds, which can't be had here.
 * It maps one hub at each path of DataInterpreter's appsettings.json; an HTTP POST to
 * <path>/send relays its body unchanged as "ReceiveData" to the clients of that path only.
 */
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

MapRelay<TelemetryHub>(app, "/telemetry");
MapRelay<ScoringHub>(app, "/scoring");
app.Run();

static void MapRelay<THub>(WebApplication app, string path) where THub : Hub
{
    app.MapHub<THub>(path);
    app.MapPost(path + "/send", async (HttpRequest request, IHubContext<THub> hub) =>
    {
        string body = await new StreamReader(request.Body).ReadToEndAsync();
        await hub.Clients.All.SendAsync("ReceiveData", body);
        return Results.Ok();
    });
}

class TelemetryHub : Hub { }
class ScoringHub : Hub { }
