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
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void PointFetchersAt(int port) => Environment.SetEnvironmentVariable("GSI_TILE_SERVER", $"http://127.0.0.1:{port}");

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
