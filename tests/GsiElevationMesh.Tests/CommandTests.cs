using Rhino;
using Rhino.Geometry;
using RhinoHost;

namespace GsiElevationMesh.Tests;

[Collection("Process state")]
public class CommandTests
{
    private const double HalfWidth = 500_000; // half the 1000 m square, in millimetres

    private static void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

    [Fact]
    public void HostRunsTheCommand_TerrainRoadsBuildingsAndContoursOnChildLayers()
    {
        using var server = TestServers.StartSample();
        var doc = RhinoDoc.Create(UnitSystem.Millimeters);
        Program.Load(typeof(GsiElevationMeshPlugin).Assembly);
        // The defaults typed out, since another test here changes them.
        Answer("GsiElevationMesh", "35.6812", "139.7671", "1000", "10",
               "Roads=Yes", "Buildings=Yes", "Contours=Yes", "RoadEdges=Yes", "ClipToBounds=Yes", "BuildingHeight=10", "ContourInterval=10", "");
        Program.CommandLoop(doc);

        var parentId = doc.Layers[doc.Layers.FindByFullPath(LayerManager.ParentLayerName, -1)].Id;
        var onLayer = doc.Objects.ToLookup(o => doc.Layers[o.Attributes.LayerIndex]);
        var terrain = doc.Layers[doc.Layers.FindByFullPath("GsiElevationMesh::Terrain", -1)];
        var mesh = Assert.IsType<Mesh>(Assert.Single(onLayer[terrain]).Geometry);
        Assert.Equal(101 * 101, mesh.Vertices.Count);
        Assert.Equal(100 * 100, mesh.Faces.Count);
        var box = mesh.GetBoundingBox(true);
        Assert.Equal(2 * HalfWidth, box.Max.X - box.Min.X, 6);

        foreach (var name in new[] { "Terrain", "Roads", "Buildings", "Contours" })
        {
            var layer = doc.Layers[doc.Layers.FindByFullPath($"GsiElevationMesh::{name}", -1)];
            Assert.Equal(parentId, layer.ParentLayerId);
            Assert.NotEmpty(onLayer[layer]);
            Assert.All(onLayer[layer].Select(o => o.Geometry.GetBoundingBox(true)), b =>
                Assert.True(b.Min.X >= -HalfWidth - 1e-3 && b.Max.X <= HalfWidth + 1e-3 && b.Min.Y >= -HalfWidth - 1e-3 && b.Max.Y <= HalfWidth + 1e-3,
                            $"{name}: {b.Min} to {b.Max} leaves the square"));
        }
    }
}
