// Plain stand-in for Rhino's SDK (RhinoCommon): the application, the document and its tables, with
// only the members that the plug-in and the host stand-in call.
using System.Collections;
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino;

public enum UnitSystem
{
    Microns,
    Millimeters,
    Centimeters,
    Decimeters,
    Meters,
    Kilometers,
    Inches,
    Feet
}

public static class RhinoMath
{
    /// <summary>The factor that turns a length in one unit into the other.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);

    private static double MetersPerUnit(UnitSystem units) => units switch
    {
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Decimeters => 0.1,
        UnitSystem.Kilometers => 1000,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => 1
    };
}

public static class RhinoApp
{
    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>
    /// Host only: runs the command whose English name was typed at the command prompt.
    /// </summary>
    public static Result RunCommand(RhinoDoc doc, string englishName)
    {
        var command = Command.Loaded.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        if (command == null)
        {
            WriteLine($"Unknown command: {englishName}");
            return Result.UnknownCommand;
        }
        return command.RunCommand(doc, RunMode.Interactive);
    }
}

public class RhinoDoc
{
    private RhinoDoc(UnitSystem units)
    {
        ModelUnitSystem = units;
        Views = new ViewTable(this);
    }

    /// <summary>Host only: a new empty document in the given units.</summary>
    public static RhinoDoc Create(UnitSystem units) => new RhinoDoc(units);

    public UnitSystem ModelUnitSystem { get; set; }
    public ObjectTable Objects { get; } = new();
    public LayerTable Layers { get; } = new();
    public ViewTable Views { get; }
}

public class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly List<RhinoObject> _objects = new();

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);

    private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
        var obj = new RhinoObject(Guid.NewGuid(), geometry, attributes);
        _objects.Add(obj);
        return obj.Id;
    }

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LayerTable
{
    private readonly List<Layer> _layers = new();

    public Layer this[int index] => _layers[index];
    public int Count => _layers.Count;

    /// <summary>Full paths join each parent's name and the layer's name with "::".</summary>
    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        int index = _layers.FindIndex(l => l.FullPath == layerPath);
        return index >= 0 ? index : notFoundReturnValue;
    }

    public int Add(Layer layer)
    {
        var parent = _layers.Find(l => l.Id == layer.ParentLayerId);
        layer.FullPath = parent == null ? layer.Name : $"{parent.FullPath}::{layer.Name}";
        layer.Id = Guid.NewGuid();
        _layers.Add(layer);
        return _layers.Count - 1;
    }
}

/// <summary>
/// The stand-in's viewport: Redraw prints the document, layer by layer.
/// </summary>
public class ViewTable
{
    private readonly RhinoDoc _doc;

    internal ViewTable(RhinoDoc doc) => _doc = doc;

    /// <summary>
    /// Rhino's Redraw repaints the viewports, but this stub writes the document to the console
    /// instead: each layer's path and colour, then for each geometry type on it the object count,
    /// the mesh vertex and face totals, and the union of the bounding boxes.
    /// </summary>
    public void Redraw()
    {
        var culture = CultureInfo.InvariantCulture;
        Console.WriteLine($"Document ({_doc.ModelUnitSystem}): {_doc.Layers.Count} layers");
        for (int i = 0; i < _doc.Layers.Count; i++)
        {
            var layer = _doc.Layers[i];
            Console.WriteLine($"Layer {layer.FullPath}, colour ({layer.Color.R}, {layer.Color.G}, {layer.Color.B})");
            foreach (var kind in _doc.Objects.Where(o => o.Attributes.LayerIndex == i).GroupBy(o => o.Geometry.GetType().Name))
            {
                var box = kind.Select(o => o.Geometry.GetBoundingBox(true)).Aggregate(BoundingBox.Union);
                var counts = kind.First().Geometry is Mesh ? string.Format(culture, " ({0:N0} vertices, {1:N0} faces)",
                    kind.Sum(o => ((Mesh)o.Geometry).Vertices.Count), kind.Sum(o => ((Mesh)o.Geometry).Faces.Count)) : "";
                Console.WriteLine($"  {kind.Count()} {kind.Key}{counts}, box {box.Min} to {box.Max}");
            }
        }
    }
}
