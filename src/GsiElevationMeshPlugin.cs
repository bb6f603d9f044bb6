/*
 * Plug-in class whose constructor stores the most recently constructed instance in Instance.
 */
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace GsiElevationMesh
{
    public class GsiElevationMeshPlugin : PlugIn
    {
        public static GsiElevationMeshPlugin Instance { get; private set; }

        public GsiElevationMeshPlugin()
        {
            Instance = this;
        }
    }
}
