// A stand-in for the sign-in service, the hub and the game server in one process, not the real ones:
// in memory, no persistence, no anti-cheat; gRPC over HTTP/2 without TLS on 127.0.0.1.
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Gnostica.Server;

/// <summary>Starts the stand-in server, in-process (tests) or from <see cref="Program"/>.</summary>
public static class StandInServer
{
    /// <summary>The version the hub reports at login.</summary>
    public const string Version = "0.1.0-standin";

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0: a free port). Stop it with StopAsync/DisposeAsync.</summary>
    public static async Task<WebApplication> StartAsync(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<Accounts>().AddSingleton<GameDirectory>();
        WebApplication app = builder.Build();
        app.MapGrpcService<HubService>();
        app.MapGrpcService<GameServerService>();
        await app.StartAsync();
        return app;
    }

    /// <summary>The address a started server listens on, e.g. "http://127.0.0.1:5080".</summary>
    public static string AddressOf(WebApplication app) => AddressOf(app.Services.GetRequiredService<IServer>());

    internal static string AddressOf(IServer server) => server.Features.Get<IServerAddressesFeature>()!.Addresses.First();
}

/// <summary>The command line: <c>Gnostica.Server [--port N]</c> (default 5080); runs until Ctrl+C.</summary>
public static class Program
{
    /// <summary>Starts the server and waits for shutdown.</summary>
    public static async Task Main(string[] args)
    {
        int index = System.Array.IndexOf(args, "--port");
        WebApplication app = await StandInServer.StartAsync(index >= 0 ? int.Parse(args[index + 1]) : 5080);
        System.Console.WriteLine($"Stand-in server {StandInServer.Version} listening on {StandInServer.AddressOf(app)}");
        await app.WaitForShutdownAsync();
    }
}
