/*
 * Runs the toolkit plug-in in a test game with the local API on a port picked for each instance,
 * so a test can send HTTP requests from the same thread that drives the game frames. The
 * constructor starts the plug-in, loads the example world and runs one frame. Send keeps stepping
 * frames until the reply arrives, Json parses that reply, and Dispose unloads the plug-in.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using StandIn;

namespace NivalisModdingToolkit.Tests;

/// <summary>The plug-in with local-api.module (and any other named modules) on a free port in the example world; requests are answered while frames run.</summary>
internal sealed class ApiGame : IDisposable
{
    /// <summary>
    /// One client is shared by every instance and every test that uses this class.
    /// </summary>
    private static readonly HttpClient Http = new();
    public readonly ToolkitPlugin Plugin;
    private readonly int port;

    public ApiGame(string? game = null, params string[] modules)
    {
        // Binding to port 0 lets the system choose a free loopback port, and stopping the listener
        // at once leaves that port open for the plug-in to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The variable is set before Start, so it is already in place when the plug-in and its
        // modules start.
        Environment.SetEnvironmentVariable("NIVALIS_API_PORT", port.ToString());
        Plugin = HostTests.Start(game ?? Build.TempFolder(),
            modules.Append("local-api").Select(id => (id + ".module", File.ReadAllBytes(Build.Module(id)))).ToArray());
        World.Load(Build.ExampleWorld);
        Game.Frame();
    }

    public (int Status, byte[] Body) Send(string method, string path, Action? pump = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
        if (method == "POST") request.Content = new StringContent("");
        var task = Http.SendAsync(request);
        // Frames are pumped here because the reply comes only while frames run. After 1000 rounds
        // of one pump and a 5 ms sleep, Result just blocks until the request finishes.
        for (var i = 0; !task.IsCompleted && i < 1000; i++) { (pump ?? Game.Frame)(); Thread.Sleep(5); }
        return ((int)task.Result.StatusCode, task.Result.Content.ReadAsByteArrayAsync().Result);
    }

    public (int Status, JsonElement Json) Json(string method, string path, Action? pump = null)
    {
        var (status, body) = Send(method, path, pump);
        return (status, JsonDocument.Parse(body).RootElement);
    }

    public void Dispose() => Plugin.Unload();
}
