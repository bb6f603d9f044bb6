using System.Net;
using System.Net.Sockets;
using GsiTileServer;

namespace GsiElevationMesh.Tests;

/// <summary>
/// Tests that set GSI_TILE_SERVER, answer the console or share the command's defaults run one at a
/// time.
/// </summary>
[CollectionDefinition("Process state", DisableParallelization = true)]
public class ProcessState
{
}

internal static class TestServers
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void PointFetchersAt(int port) => Environment.SetEnvironmentVariable("GSI_TILE_SERVER", $"http://127.0.0.1:{port}");

    /// <summary>The GSI tile server replacement with the sample data.</summary>
    public static TileServer StartSample()
    {
        int port = FreePort();
        var server = new TileServer(Path.Combine(AppContext.BaseDirectory, "sample.geojson"), port);
        server.Start();
        PointFetchersAt(port);
        return server;
    }
}

/// <summary>
/// A server on a free loopback port, pointed at by GSI_TILE_SERVER, that answers each path from a
/// function (null: 404), or with a 500 where failing says so, and keeps the paths asked for.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<string, byte[]?> answer, Func<string, bool>? failing = null)
    {
        int port = TestServers.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        TestServers.PointFetchersAt(port);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                lock (Paths) Paths.Add(path);
                var body = failing?.Invoke(path) == true ? null : answer(path);
                context.Response.StatusCode = failing?.Invoke(path) == true ? 500 : body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
    }

    public List<string> Paths { get; } = new();

    public void Dispose() => _listener.Close();
}
