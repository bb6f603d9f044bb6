/*
 * Drives the plug-in's command through the host. Each test loads the plug-in assembly, replaces
 * the console input with typed answers and runs the command loop on a fresh document, then checks
 * which layers and objects it added. The tests touch process-wide state: the tile server address,
 * the console and the command's remembered answers. That is why the command tests share the
 * "Process state" collection, which runs its tests one at a time. A separate test checks that
 * asking for a child layer twice creates it only once.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using RhinoHost;

namespace GsiElevationMesh.Tests;

[Collection("Process state")]
public class CommandTests
{
    /// <summary>
    /// The 1000 m square is 1,000,000 mm across in a millimetre document. The bounds checks below
    /// allow 1e-3 mm of slack on each side of ±HalfWidth.
    /// </summary>
    private const double HalfWidth = 500_000; // half the 1000 m square, in millimetres

    /// <summary>
    /// Each answer is a line of its own, and the trailing newline ends the last answer, often an
    /// empty one, as a full line. The call replaces the console input for the whole process.
    /// </summary>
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
        // Lookups by Layer work because the indexer returns the same Layer instances that the
        // table holds.
        var onLayer = doc.Objects.ToLookup(o => doc.Layers[o.Attributes.LayerIndex]);
        var terrain = doc.Layers[doc.Layers.FindByFullPath("GsiElevationMesh::Terrain", -1)];
        var mesh = Assert.IsType<Mesh>(Assert.Single(onLayer[terrain]).Geometry);
        // A 1000 m range at a 10 m interval gives 100 cells each way, so 101 × 101 grid points and
        // 100 × 100 faces.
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

    [Fact]
    public void CancelledAtTheFirstPrompt_EndsAsCancelWithNothingAdded()
    {
        var doc = RhinoDoc.Create(UnitSystem.Meters);
        Program.Load(typeof(GsiElevationMeshPlugin).Assembly);
        // With no input at all, the first prompt meets end of input, and the command must give
        // Cancel before it creates any layer.
        Console.SetIn(new StringReader(""));

        Assert.Equal(Result.Cancel, RhinoApp.RunCommand(doc, "GsiElevationMesh"));
        Assert.Empty(doc.Objects);
        Assert.Equal(0, doc.Layers.Count);
    }

    [Fact]
    public void OneRunsAnswers_BecomeTheNextRunsDefaults()
    {
        using var server = TestServers.StartSample();
        Program.Load(typeof(GsiElevationMeshPlugin).Assembly);
        Answer("GsiElevationMesh", "35.6812", "139.7671", "300", "50", "Roads=Yes", "Buildings=No", "Contours=No", "");
        Program.CommandLoop(RhinoDoc.Create(UnitSystem.Meters));

        var doc = RhinoDoc.Create(UnitSystem.Meters);
        // Empty answers take the first run's values: 300 m at 50 m gives 6 cells, so 7 × 7
        // vertices, with roads still on.
        Answer("GsiElevationMesh", "", "", "", "", "");
        Program.CommandLoop(doc);

        var terrain = doc.Objects.Single(o => doc.Layers[o.Attributes.LayerIndex].Name == LayerManager.TerrainLayerName);
        Assert.Equal(7 * 7, ((Mesh)terrain.Geometry).Vertices.Count);
        Assert.Contains(doc.Objects, o => doc.Layers[o.Attributes.LayerIndex].Name == LayerManager.RoadsLayerName);
    }
}

public class LayerManagerTests
{
    [Fact]
    public void ChildLayerUnderTheParentWithItsColour_ReusedOnTheNextCall()
    {
        var doc = RhinoDoc.Create(UnitSystem.Meters);

        int index = LayerManager.GetRoadsLayerIndex(doc);
        Assert.Equal(index, LayerManager.GetRoadsLayerIndex(doc));

        // The two layers are the parent and Roads; the second call found Roads and added nothing.
        Assert.Equal(2, doc.Layers.Count);
        var parent = doc.Layers[LayerManager.GetOrCreateParentLayer(doc)];
        var roads = doc.Layers[index];
        Assert.Equal(parent.Id, roads.ParentLayerId);
        // ToArgb is compared because System.Drawing's Color equality also compares the colour's
        // name and kind, not just its channels.
        Assert.Equal(Color.FromArgb(80, 80, 80).ToArgb(), roads.Color.ToArgb());
    }
}
