/*
 * Finds or creates a fixed layer tree in a Rhino document: a parent layer with Terrain, Roads,
 * Buildings and Contours children, each with its own color. It also builds object attributes that
 * point at a layer index. Lookups go by full path, so a same-named layer elsewhere in the tree is
 * not reused. The parent is created on demand the first time a child is needed.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace GsiElevationMesh
{
    public static class LayerManager
    {
        public const string ParentLayerName = "GsiElevationMesh";
        public const string TerrainLayerName = "Terrain";
        public const string RoadsLayerName = "Roads";
        public const string BuildingsLayerName = "Buildings";
        public const string ContoursLayerName = "Contours";

        private static readonly Color TerrainColor = Color.FromArgb(128, 128, 64);
        private static readonly Color RoadsColor = Color.FromArgb(80, 80, 80);
        private static readonly Color BuildingsColor = Color.FromArgb(200, 180, 160);
        private static readonly Color ContoursColor = Color.FromArgb(139, 90, 43);

        public static int GetOrCreateParentLayer(RhinoDoc doc)
        {
            // -1 is the value returned when no layer has this exact path.
            int index = doc.Layers.FindByFullPath(ParentLayerName, -1);
            if (index >= 0)
            {
                return index;
            }

            var layer = new Layer
            {
                Name = ParentLayerName,
                Color = Color.Black
            };

            index = doc.Layers.Add(layer);
            if (index < 0)
            {
                // If the document refuses the new layer, index 0 is returned so callers still get
                // a usable, non-negative layer index.
                return 0;
            }

            return index;
        }

        public static int GetOrCreateChildLayer(RhinoDoc doc, string childName, Color color)
        {
            // "::" is Rhino's full-path separator, giving paths such as GsiElevationMesh::Roads.
            string fullPath = $"{ParentLayerName}::{childName}";
            int index = doc.Layers.FindByFullPath(fullPath, -1);
            if (index >= 0)
            {
                return index;
            }

            int parentIndex = GetOrCreateParentLayer(doc);
            var parentId = doc.Layers[parentIndex].Id;

            var layer = new Layer
            {
                Name = childName,
                ParentLayerId = parentId,
                Color = color
            };

            index = doc.Layers.Add(layer);
            if (index < 0)
            {
                // When the child cannot be added, objects go on the parent layer instead, which
                // may itself be index 0 from the fallback above.
                return parentIndex;
            }

            return index;
        }

        public static int GetTerrainLayerIndex(RhinoDoc doc)
        {
            return GetOrCreateChildLayer(doc, TerrainLayerName, TerrainColor);
        }

        public static int GetRoadsLayerIndex(RhinoDoc doc)
        {
            return GetOrCreateChildLayer(doc, RoadsLayerName, RoadsColor);
        }

        public static int GetBuildingsLayerIndex(RhinoDoc doc)
        {
            return GetOrCreateChildLayer(doc, BuildingsLayerName, BuildingsColor);
        }

        public static int GetContoursLayerIndex(RhinoDoc doc)
        {
            return GetOrCreateChildLayer(doc, ContoursLayerName, ContoursColor);
        }

        public static ObjectAttributes CreateAttributes(int layerIndex)
        {
            return new ObjectAttributes
            {
                LayerIndex = layerIndex
            };
        }
    }
}
