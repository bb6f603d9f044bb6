// Plain stand-in for Rhino's SDK (RhinoCommon): a quad mesh, with only the members that the plug-in
// calls, and contour curves cut from it.
namespace Rhino.Geometry;

public struct MeshFace
{
    public MeshFace(int a, int b, int c, int d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }

    internal int[] Indices => new[] { A, B, C, D };
}

public class MeshFaceList : List<MeshFace>
{
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        return Count - 1;
    }
}

public class MeshVertexNormalList : List<Vector3d>
{
    private readonly Mesh _mesh;

    internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

    /// <summary>Each vertex normal is the normalised sum of the normals of the faces around it.</summary>
    public bool ComputeNormals()
    {
        var sums = new Vector3d[_mesh.Vertices.Count];
        foreach (var face in _mesh.Faces)
        {
            var n = GeometryBase.AreaNormal(face.Indices.Select(i => _mesh.Vertices[i]).ToList());
            foreach (var i in face.Indices)
                sums[i] = new Vector3d(sums[i].X + n.X, sums[i].Y + n.Y, sums[i].Z + n.Z);
        }
        Clear();
        foreach (var s in sums)
        {
            double length = Math.Sqrt(s.X * s.X + s.Y * s.Y + s.Z * s.Z);
            Add(length > 0 ? new Vector3d(s.X / length, s.Y / length, s.Z / length) : s);
        }
        return true;
    }
}

public class Mesh : GeometryBase
{
    public Mesh() : base(Array.Empty<Point3d>())
    {
        Normals = new MeshVertexNormalList(this);
    }

    public List<Point3d> Vertices => Points;
    public MeshFaceList Faces { get; } = new();
    public MeshVertexNormalList Normals { get; }

    public bool IsValid => Faces.Count > 0 && Faces.All(f => f.Indices.All(i => i >= 0 && i < Vertices.Count));

    /// <summary>Drops the vertices that no face uses and renumbers the faces.</summary>
    public bool Compact()
    {
        var used = Faces.SelectMany(f => f.Indices).Distinct().OrderBy(i => i).ToList();
        var newIndex = new Dictionary<int, int>();
        for (int i = 0; i < used.Count; i++) newIndex[used[i]] = i;
        var vertices = used.Select(i => Vertices[i]).ToList();
        var normals = Normals.Count == Vertices.Count ? used.Select(i => Normals[i]).ToList() : new List<Vector3d>();
        Vertices.Clear();
        Vertices.AddRange(vertices);
        Normals.Clear();
        Normals.AddRange(normals);
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            Faces[i] = new MeshFace(newIndex[f.A], newIndex[f.B], newIndex[f.C], newIndex[f.D]);
        }
        return true;
    }

    /// <summary>
    /// Cuts the mesh, each quad as two triangles, with the planes perpendicular to start→end, one
    /// each interval from start to end. The crossings of each plane are joined end to end where they
    /// meet, one polyline for each line.
    /// </summary>
    public static Curve[] CreateContourCurves(Mesh meshToContour, Point3d contourStart, Point3d contourEnd, double interval, double tolerance)
    {
        var v = meshToContour.Vertices;
        double dx = contourEnd.X - contourStart.X, dy = contourEnd.Y - contourStart.Y, dz = contourEnd.Z - contourStart.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        var curves = new List<Curve>();
        if (length == 0 || interval <= 0) return curves.ToArray();
        dx /= length;
        dy /= length;
        dz /= length;
        var height = v.Select(p => (p.X - contourStart.X) * dx + (p.Y - contourStart.Y) * dy + (p.Z - contourStart.Z) * dz).ToArray();

        for (int k = 0; k * interval <= length + 1e-9; k++)
        {
            double level = k * interval;
            // Each crossed edge is keyed by its two vertex indices, so the triangles on both sides
            // of it meet at the same point; a vertex on the plane counts as above it.
            var links = new Dictionary<(int, int), List<(int, int)>>();
            foreach (var f in meshToContour.Faces)
            {
                foreach (var tri in new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) })
                {
                    var crossed = new[] { (tri.Item1, tri.Item2), (tri.Item2, tri.Item3), (tri.Item3, tri.Item1) }
                        .Where(e => height[e.Item1] < level != height[e.Item2] < level)
                        .Select(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))).ToList();
                    if (crossed.Count != 2) continue;
                    Link(links, crossed[0], crossed[1]);
                    Link(links, crossed[1], crossed[0]);
                }
            }

            // Open lines are walked from an end first; what is left are closed loops.
            foreach (var start in links.Keys.OrderBy(k => links[k].Count).ToList())
            {
                if (links[start].Count == 0) continue;
                var chain = new List<(int, int)> { start };
                var current = start;
                while (links[current].Count > 0)
                {
                    var next = links[current][0];
                    links[current].Remove(next);
                    links[next].Remove(current);
                    chain.Add(next);
                    current = next;
                }
                curves.Add(new PolylineCurve(chain.Select(e => CrossingPoint(v, height, e, level))));
            }
        }
        return curves.ToArray();
    }

    private static void Link(Dictionary<(int, int), List<(int, int)>> links, (int, int) from, (int, int) to)
    {
        if (!links.TryGetValue(from, out var list)) links[from] = list = new List<(int, int)>();
        list.Add(to);
    }

    private static Point3d CrossingPoint(List<Point3d> v, double[] height, (int, int) edge, double level)
    {
        var (a, b) = edge;
        double t = (level - height[a]) / (height[b] - height[a]);
        return new Point3d(v[a].X + (v[b].X - v[a].X) * t, v[a].Y + (v[b].Y - v[a].Y) * t, v[a].Z + (v[b].Z - v[a].Z) * t);
    }
}
