// Plain stand-in for Rhino's SDK (RhinoCommon): layers, object attributes and document objects.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class Layer
{
    public string Name { get; set; } = "";
    public Color Color { get; set; }
    public Guid ParentLayerId { get; set; }
    public Guid Id { get; internal set; }

    /// <summary>Set when the layer is added to a document.</summary>
    public string FullPath { get; internal set; } = "";
}

public class ObjectAttributes
{
    public int LayerIndex { get; set; }
}

public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
}
