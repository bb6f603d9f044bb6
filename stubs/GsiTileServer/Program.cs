// Replacement for the GSI tile server: serves the data file's elevation and vector tiles on
// 127.0.0.1 until it is stopped. Arguments: PORT DATA.geojson
using GsiTileServer;

using var server = new TileServer(args[1], int.Parse(args[0]));
server.Start();
Console.WriteLine($"GSI tile server replacement on http://127.0.0.1:{args[0]}/ serving {args[1]}");
Thread.Sleep(Timeout.Infinite);
