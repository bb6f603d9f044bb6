/*
 * Rhino command that asks for a center latitude and longitude, a square range, a grid interval and
 * optional roads, buildings, contours and clipping, then builds terrain geometry and adds it to
 * the document. RunCommand collects input through GetParameters, validates it, and stores it in
 * static fields that seed the next run's defaults. It then runs GenerateTerrainAsync on a worker
 * task and blocks until that finishes. GenerateTerrainAsync must download DEM tiles into a shared
 * cache before interpolation reads them, then builds the mesh and any requested roads, buildings
 * and contours, all in meters. RunCommand finally scales everything to the model units and adds
 * each kind to its own child layer.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GsiElevationMesh
{
    public class GsiElevationMeshCommand : Command
    {
        /// <summary>
        /// Set by the constructor to the most recently constructed command object.
        /// </summary>
        public static GsiElevationMeshCommand Instance { get; private set; }

        public override string EnglishName => "GsiElevationMesh";

        /// <summary>
        /// These _last* fields are static, so the values last accepted persist across runs while
        /// the class is loaded and are offered as prompt defaults; RunCommand overwrites them only
        /// after validation passes.
        /// </summary>
        private static double _lastLatitude = DefaultLatitude;
        private static double _lastLongitude = DefaultLongitude;
        private static double _lastRange = DefaultRange;
        private static double _lastInterval = DefaultInterval;

        private static bool _lastGenerateRoads = false;
        private static bool _lastGenerateBuildings = false;
        private static double _lastBuildingHeight = DefaultBuildingHeight;
        private static bool _lastIncludeRoadEdges = true;
        private static bool _lastClipToBounds = true;
        private static bool _lastGenerateContours = false;
        private static double _lastContourInterval = 10.0;

        /// <summary>
        /// Defaults used before any run has stored a _last* value.
        /// </summary>
        private const double DefaultLatitude = 35.6812;
        private const double DefaultLongitude = 139.7671;
        private const double DefaultRange = 1000;
        private const double DefaultInterval = 10;
        /// <summary>
        /// Zoom level of the DEM tiles that are downloaded and read by the interpolator;
        /// VectorZoomLevel applies to the road and building tiles.
        /// </summary>
        private const int ZoomLevel = 15;
        private const int VectorZoomLevel = 16;
        private const double DefaultBuildingHeight = 10.0;

        public GsiElevationMeshCommand()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns Cancel when the user backs out of a prompt or a warning, and Failure on invalid
        /// parameters, a download or generation exception, or a mesh that is missing, invalid or
        /// rejected by the document. Otherwise it returns Success, even when some roads, buildings
        /// or contours could not be added.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!GetParameters(out double latitude, out double longitude, out double range, out double interval,
                               out bool generateRoads, out bool generateBuildings, out double buildingHeight, out bool includeRoadEdges, out bool clipToBounds,
                               out bool generateContours, out double contourInterval))
            {
                return Result.Cancel;
            }

            // ValidateParameters yields either a hard error (isValid false) or, when the input is
            // valid, an optional warning that the user must confirm.
            var (isValid, warningMessage) = MeshGenerator.ValidateParameters(latitude, longitude, range, interval);
            if (!isValid)
            {
                RhinoApp.WriteLine($"Error: {warningMessage}");
                return Result.Failure;
            }
            if (!string.IsNullOrEmpty(warningMessage))
            {
                RhinoApp.WriteLine(warningMessage);
                // isValid is reused as the answer. It starts true, so Yes is the default; choosing
                // No or cancelling the prompt ends the command.
                if (RhinoGet.GetBool("Continue?", true, "No", "Yes", ref isValid) != Result.Success || !isValid)
                {
                    return Result.Cancel;
                }
            }

            // Values are remembered only here, after validation and any warning confirmation, so
            // rejected input does not become the next run's defaults.
            _lastLatitude = latitude;
            _lastLongitude = longitude;
            _lastRange = range;
            _lastInterval = interval;
            _lastGenerateRoads = generateRoads;
            _lastGenerateBuildings = generateBuildings;
            _lastBuildingHeight = buildingHeight;
            _lastIncludeRoadEdges = includeRoadEdges;
            _lastClipToBounds = clipToBounds;
            _lastGenerateContours = generateContours;
            _lastContourInterval = contourInterval;

            RhinoApp.WriteLine($"Center coordinates: ({latitude:F6}, {longitude:F6})");
            RhinoApp.WriteLine($"Range: {range}m x {range}m, Interval: {interval}m");
            if (generateRoads)
            {
                RhinoApp.WriteLine($"Roads: Enabled (Edges: {(includeRoadEdges ? "Yes" : "No")})");
            }
            if (generateBuildings)
            {
                RhinoApp.WriteLine($"Buildings: Enabled (Height: {buildingHeight}m)");
            }
            if (generateContours)
            {
                RhinoApp.WriteLine($"Contours: Enabled (Interval: {contourInterval}m)");
            }
            if (clipToBounds)
            {
                RhinoApp.WriteLine($"ClipToBounds: Enabled");
            }
            RhinoApp.WriteLine("Starting process. Check console for progress...");

            TerrainResult result = null;
            Exception caughtException = null;

            // Generation runs on a thread-pool task, and Wait blocks the command until it ends.
            // The exception is caught inside the lambda and kept in caughtException, so only its
            // own message is reported rather than the AggregateException that Wait would throw.
            // ConfigureAwait(false) lets continuations resume on any thread instead of the blocked
            // one.
            Task.Run(async () =>
            {
                try
                {
                    result = await GenerateTerrainAsync(latitude, longitude, range, interval,
                                                         generateRoads, generateBuildings, buildingHeight, includeRoadEdges, clipToBounds,
                                                         generateContours, contourInterval).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    caughtException = ex;
                }
            }).Wait();

            if (caughtException != null)
            {
                RhinoApp.WriteLine($"Error: {caughtException.Message}");
                return Result.Failure;
            }

            // An invalid mesh is treated like a missing one, and in either case nothing else from
            // the result is added.
            if (result == null || result.TerrainMesh == null || !result.TerrainMesh.IsValid)
            {
                RhinoApp.WriteLine("Failed to generate terrain mesh.");
                return Result.Failure;
            }

            // Generation works in meters, and UnitScale gives the factor to the model units. For
            // example, a document in millimeters gets 1000, so a 1000 m range becomes 1,000,000
            // mm; a document in meters gets 1.0, which skips every scaling step.
            var scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            if (scale != 1.0)
            {
                // The mesh is scaled in place. Contours were already cut from it while it was in
                // meters, so they are scaled on their own below.
                result.TerrainMesh.Scale(scale);
            }

            // GetTerrainLayerIndex creates the parent and Terrain layers on first use and then
            // finds them again by full path.
            var terrainAttrs = LayerManager.CreateAttributes(LayerManager.GetTerrainLayerIndex(doc));
            var meshId = doc.Objects.AddMesh(result.TerrainMesh, terrainAttrs);

            // An empty Guid means the document rejected the mesh, and the command stops before
            // adding roads, buildings or contours.
            if (meshId == Guid.Empty)
            {
                RhinoApp.WriteLine("Failed to add mesh.");
                return Result.Failure;
            }

            RhinoApp.WriteLine($"Terrain mesh generated.");
            RhinoApp.WriteLine($"  Vertices: {result.TerrainMesh.Vertices.Count:N0}");
            RhinoApp.WriteLine($"  Faces: {result.TerrainMesh.Faces.Count:N0}");

            // Null entries are skipped. When scaling, each road is duplicated and the copy is
            // scaled, so result.Roads stays in meters; a duplicate that is not a PolylineCurve
            // becomes null and is dropped. roadCount counts only curves the document accepted, so
            // it can be lower than result.Roads.Count.
            if (result.Roads.Count > 0)
            {
                var roadAttrs = LayerManager.CreateAttributes(LayerManager.GetRoadsLayerIndex(doc));
                int roadCount = 0;
                foreach (var road in result.Roads)
                {
                    if (road != null)
                    {
                        var scaledRoad = road;
                        if (scale != 1.0)
                        {
                            scaledRoad = road.DuplicateCurve() as Rhino.Geometry.PolylineCurve;
                            scaledRoad?.Scale(scale);
                        }
                        if (scaledRoad != null && doc.Objects.AddCurve(scaledRoad, roadAttrs) != Guid.Empty)
                        {
                            roadCount++;
                        }
                    }
                }
                RhinoApp.WriteLine($"Roads generated: {roadCount:N0} polylines");
            }

            // Uses the same duplicate-then-scale pattern as roads, with breps, and buildingCount
            // likewise counts only breps the document accepted.
            if (result.Buildings.Count > 0)
            {
                var buildingAttrs = LayerManager.CreateAttributes(LayerManager.GetBuildingsLayerIndex(doc));
                int buildingCount = 0;
                foreach (var building in result.Buildings)
                {
                    if (building != null)
                    {
                        var scaledBuilding = building;
                        if (scale != 1.0)
                        {
                            scaledBuilding = building.DuplicateBrep();
                            scaledBuilding?.Scale(scale);
                        }
                        if (scaledBuilding != null && doc.Objects.AddBrep(scaledBuilding, buildingAttrs) != Guid.Empty)
                        {
                            buildingCount++;
                        }
                    }
                }
                RhinoApp.WriteLine($"Buildings generated: {buildingCount:N0} breps");
            }

            // Contours need the same factor as the terrain to line up with the scaled mesh,
            // because they were derived from it before scaling.
            if (result.Contours.Count > 0)
            {
                var contourAttrs = LayerManager.CreateAttributes(LayerManager.GetContoursLayerIndex(doc));
                int contourCount = 0;
                foreach (var contour in result.Contours)
                {
                    if (contour != null)
                    {
                        var scaledContour = contour;
                        if (scale != 1.0)
                        {
                            scaledContour = contour.DuplicateCurve() as Rhino.Geometry.PolylineCurve;
                            scaledContour?.Scale(scale);
                        }
                        if (scaledContour != null && doc.Objects.AddCurve(scaledContour, contourAttrs) != Guid.Empty)
                        {
                            contourCount++;
                        }
                    }
                }
                RhinoApp.WriteLine($"Contours generated: {contourCount:N0} polylines");
            }

            if (scale != 1.0)
            {
                RhinoApp.WriteLine($"All geometry scaled by {scale:F2}x for {doc.ModelUnitSystem} units.");
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Prompts in a fixed order: latitude, longitude, range, interval, then one option prompt.
        /// Every out parameter is first set from the _last* fields because C# requires outs to be
        /// assigned on the early-return paths too. A false return means the user cancelled, and
        /// RunCommand then ignores those values.
        /// </summary>
        private bool GetParameters(out double latitude, out double longitude,
                                    out double range, out double interval,
                                    out bool generateRoads, out bool generateBuildings, out double buildingHeight, out bool includeRoadEdges, out bool clipToBounds,
                                    out bool generateContours, out double contourInterval)
        {
            latitude = _lastLatitude;
            longitude = _lastLongitude;
            range = _lastRange;
            interval = _lastInterval;
            generateRoads = _lastGenerateRoads;
            generateBuildings = _lastGenerateBuildings;
            buildingHeight = _lastBuildingHeight;
            includeRoadEdges = _lastIncludeRoadEdges;
            clipToBounds = _lastClipToBounds;
            generateContours = _lastGenerateContours;
            contourInterval = _lastContourInterval;

            var getLat = new GetNumber();
            getLat.SetCommandPrompt("Center Latitude");
            getLat.SetDefaultNumber(_lastLatitude);
            // Passing false for the strict flag lets the bound itself be entered, so latitudes
            // from 20 to 46 inclusive are accepted by the prompt.
            getLat.SetLowerLimit(20, false);
            getLat.SetUpperLimit(46, false);

            var latResult = getLat.Get();
            // Any result other than a number, such as Esc, cancels the whole command rather than
            // only this prompt.
            if (latResult != GetResult.Number)
            {
                RhinoApp.WriteLine("Latitude input cancelled.");
                return false;
            }
            latitude = getLat.Number();

            var getLon = new GetNumber();
            getLon.SetCommandPrompt("Center Longitude");
            getLon.SetDefaultNumber(_lastLongitude);
            getLon.SetLowerLimit(122, false);
            getLon.SetUpperLimit(154, false);

            var lonResult = getLon.Get();
            if (lonResult != GetResult.Number)
            {
                RhinoApp.WriteLine("Longitude input cancelled.");
                return false;
            }
            longitude = getLon.Number();

            var getRange = new GetNumber();
            getRange.SetCommandPrompt("Range (m square)");
            getRange.SetDefaultNumber(_lastRange);
            getRange.SetLowerLimit(10, false);
            // Range is the side length in meters of the square area, from 10 to 10000.
            getRange.SetUpperLimit(10000, false);

            var rangeResult = getRange.Get();
            if (rangeResult != GetResult.Number)
            {
                RhinoApp.WriteLine("Range input cancelled.");
                return false;
            }
            range = getRange.Number();

            var getInterval = new GetNumber();
            getInterval.SetCommandPrompt("Point Interval (m)");
            getInterval.SetDefaultNumber(_lastInterval);
            getInterval.SetLowerLimit(1, false);
            // The upper limit is the range just entered, so the logged grid size
            // ceil(range/interval)+1 is at least 2. For example, a range of 1000 allows intervals
            // from 1 to 1000.
            getInterval.SetUpperLimit(range, false);

            var intervalResult = getInterval.Get();
            if (intervalResult != GetResult.Number)
            {
                RhinoApp.WriteLine("Interval input cancelled.");
                return false;
            }
            interval = getInterval.Number();

            var getOptions = new GetOption();
            getOptions.SetCommandPrompt("Generate roads, buildings, and contours?");

            // Toggles show No for false and Yes for true, and each starts from its remembered
            // value. The two OptionDouble values are limited to 1 through 100.
            var roadOption = new OptionToggle(_lastGenerateRoads, "No", "Yes");
            var buildingOption = new OptionToggle(_lastGenerateBuildings, "No", "Yes");
            var roadEdgesOption = new OptionToggle(_lastIncludeRoadEdges, "No", "Yes");
            var clipOption = new OptionToggle(_lastClipToBounds, "No", "Yes");
            var heightOption = new OptionDouble(_lastBuildingHeight, 1.0, 100.0);
            var contourOption = new OptionToggle(_lastGenerateContours, "No", "Yes");
            var contourIntervalOption = new OptionDouble(_lastContourInterval, 1.0, 100.0);

            getOptions.AddOptionToggle("Roads", ref roadOption);
            getOptions.AddOptionToggle("Buildings", ref buildingOption);
            getOptions.AddOptionToggle("RoadEdges", ref roadEdgesOption);
            getOptions.AddOptionToggle("Contours", ref contourOption);
            getOptions.AddOptionDouble("ContourInterval", ref contourIntervalOption);
            getOptions.AddOptionToggle("ClipToBounds", ref clipOption);
            getOptions.AddOptionDouble("BuildingHeight", ref heightOption);
            // AcceptNothing lets Enter finish the prompt with the current option values.
            getOptions.AcceptNothing(true);

            GetResult result;
            // Each click on an option returns Option, updates that toggle or number, and
            // re-prompts. Enter, or any result other than Option and Cancel, leaves the loop and
            // keeps the values; only Cancel aborts.
            do
            {
                result = getOptions.Get();
                if (result == GetResult.Nothing)
                {
                    break;
                }
                if (result == GetResult.Cancel)
                {
                    return false;
                }
            } while (result == GetResult.Option);

            generateRoads = roadOption.CurrentValue;
            generateBuildings = buildingOption.CurrentValue;
            includeRoadEdges = roadEdgesOption.CurrentValue;
            clipToBounds = clipOption.CurrentValue;
            buildingHeight = heightOption.CurrentValue;
            generateContours = contourOption.CurrentValue;
            contourInterval = contourIntervalOption.CurrentValue;

            return true;
        }

        /// <summary>
        /// Works entirely in meters and writes timing and info lines to Console rather than the
        /// Rhino command line. It throws if the DEM download fails. Roads, buildings and contours
        /// are assigned only when they are requested and their source yields features.
        /// </summary>
        private async Task<TerrainResult> GenerateTerrainAsync(double centerLat, double centerLon,
                                                                double range, double interval,
                                                                bool generateRoads, bool generateBuildings, double buildingHeight, bool includeRoadEdges, bool clipToBounds,
                                                                bool generateContours, double contourInterval)
        {
            var result = new TerrainResult();
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var stepStopwatch = new System.Diagnostics.Stopwatch();
            
            stepStopwatch.Restart();
            var bounds = CoordinateConverter.CalculateBounds(centerLat, centerLon, range);
            Console.WriteLine($"[TIME] Bounding box calculation: {stepStopwatch.ElapsedMilliseconds}ms");
            Console.WriteLine($"[INFO] Bounds: {bounds}");

            stepStopwatch.Restart();
            var tiles = TileCalculator.GetRequiredTiles(bounds, ZoomLevel);
            Console.WriteLine($"[TIME] Tile coordinate calculation: {stepStopwatch.ElapsedMilliseconds}ms");
            Console.WriteLine($"[INFO] Required DEM tiles: {tiles.Count}");

            // Used only for logging. For example, range 1000 and interval 30 give ceil(33.33)+1 =
            // 35, so 35 x 35 = 1,225 points.
            int gridSize = (int)Math.Ceiling(range / interval) + 1;
            int totalPoints = gridSize * gridSize;
            Console.WriteLine($"[INFO] Grid size: {gridSize} x {gridSize} = {totalPoints:N0} points");

            var cache = new TileCache();
            // The cache is shared: the fetcher fills it and the interpolator below reads from it,
            // so the download must finish first. The using declaration disposes the fetcher when
            // the method returns.
            using var fetcher = new ElevationFetcher(cache);

            var downloadStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Reports each finished tile together with the time since the download began.
            var progress = new Progress<(int completed, int total)>(p =>
            {
                Console.WriteLine($"[TIME] DEM tile {p.completed}/{p.total} download complete - elapsed: {downloadStopwatch.ElapsedMilliseconds}ms");
            });

            try
            {
                stepStopwatch.Restart();
                Console.WriteLine("[INFO] Downloading DEM tiles...");
                await fetcher.FetchTilesAsync(tiles, progress).ConfigureAwait(false);
                Console.WriteLine($"[TIME] All DEM tiles downloaded: {stepStopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to download DEM tiles: {ex.Message}");
                // Rethrown so the failure reaches RunCommand's catch and the command fails with
                // this message.
                throw;
            }

            Console.WriteLine("[INFO] Generating grid points...");
            stepStopwatch.Restart();
            // The mesh is built from the column and row counts returned here, not from gridSize
            // above.
            var (gridPoints, gridCols, gridRows) = MeshGenerator.GenerateGridPoints(centerLat, centerLon, range, interval);
            Console.WriteLine($"[TIME] Grid points generated: {stepStopwatch.ElapsedMilliseconds}ms ({gridPoints.Count:N0} points)");

            Console.WriteLine("[INFO] Interpolating elevation data...");
            stepStopwatch.Restart();
            var interpolator = new ElevationInterpolator(cache, ZoomLevel);
            var points = interpolator.GetElevations(gridPoints);
            Console.WriteLine($"[TIME] Elevation interpolation complete: {stepStopwatch.ElapsedMilliseconds}ms ({points.Count:N0} points)");

            Console.WriteLine("[INFO] Generating mesh...");
            stepStopwatch.Restart();
            // result.TerrainMesh is still in meters here, and the contour step below cuts it
            // before RunCommand scales it.
            result.TerrainMesh = MeshGenerator.CreateMesh(points, gridCols, gridRows);
            Console.WriteLine($"[TIME] Mesh generation complete: {stepStopwatch.ElapsedMilliseconds}ms");

            if (generateRoads || generateBuildings || generateContours)
            {
                Console.WriteLine("[INFO] Downloading vector tiles...");
                stepStopwatch.Restart();
                // Vector tiles are one zoom level finer than the DEM tiles at 15.
                var vectorTiles = TileCalculator.GetRequiredTiles(bounds, VectorZoomLevel);
                Console.WriteLine($"[INFO] Required vector tiles: {vectorTiles.Count} (zoom {VectorZoomLevel})");

                using var vectorFetcher = new VectorTileFetcher();
                var vectorProgress = new Progress<(int completed, int total)>(p =>
                {
                    Console.WriteLine($"[TIME] Vector tile {p.completed}/{p.total} download complete");
                });

                var vectorTileData = await vectorFetcher.FetchTilesAsync(vectorTiles, vectorProgress).ConfigureAwait(false);
                Console.WriteLine($"[TIME] Vector tiles downloaded: {stepStopwatch.ElapsedMilliseconds}ms");

                // Half the range, so 500 for a 1000 m range, is passed to the clipper for roads,
                // buildings and contours alike.
                double clipRadius = range / 2.0;

                if (generateRoads)
                {
                    Console.WriteLine("[INFO] Extracting roads...");
                    stepStopwatch.Restart();
                    var roadFeatures = VectorTileParser.ExtractRoadsFromTiles(vectorTileData, includeRoadEdges);
                    Console.WriteLine($"[INFO] Found {roadFeatures.Count} road features");

                    if (roadFeatures.Count > 0)
                    {
                        // Given the same interpolator and center as the terrain, as is the
                        // building generator below.
                        var roadGenerator = new RoadGenerator(interpolator, centerLat, centerLon);
                        result.Roads = roadGenerator.GenerateRoads(roadFeatures);
                        Console.WriteLine($"[TIME] Roads generated: {stepStopwatch.ElapsedMilliseconds}ms ({result.Roads.Count} polylines)");

                        if (clipToBounds)
                        {
                            int beforeCount = result.Roads.Count;
                            // The clipped list replaces the generated one, and the before and
                            // after counts are logged.
                            result.Roads = GeometryClipper.ClipCurvesToBounds(result.Roads, clipRadius);
                            Console.WriteLine($"[INFO] Roads clipped: {beforeCount} -> {result.Roads.Count} polylines");
                        }
                    }
                }

                if (generateBuildings)
                {
                    Console.WriteLine("[INFO] Extracting buildings...");
                    stepStopwatch.Restart();
                    var buildingFeatures = VectorTileParser.ExtractBuildingsFromTiles(vectorTileData);
                    Console.WriteLine($"[INFO] Found {buildingFeatures.Count} building features");

                    if (buildingFeatures.Count > 0)
                    {
                        var buildingGenerator = new BuildingGenerator(interpolator, centerLat, centerLon)
                        {
                            DefaultHeight = buildingHeight
                        };
                        result.Buildings = buildingGenerator.GenerateBuildings(buildingFeatures);
                        Console.WriteLine($"[TIME] Buildings generated: {stepStopwatch.ElapsedMilliseconds}ms ({result.Buildings.Count} breps)");

                        if (clipToBounds)
                        {
                            int beforeCount = result.Buildings.Count;
                            // Buildings are filtered as whole breps in CentroidInside mode rather
                            // than cut.
                            result.Buildings = GeometryClipper.FilterBrepsInBounds(result.Buildings, clipRadius, BrepClipMode.CentroidInside);
                            Console.WriteLine($"[INFO] Buildings filtered: {beforeCount} -> {result.Buildings.Count} breps");
                        }
                    }
                }

                if (generateContours)
                {
                    Console.WriteLine($"[INFO] Generating contours from mesh (interval: {contourInterval}m)...");
                    stepStopwatch.Restart();

                    // Cut from the terrain mesh. The option prompt already limits the interval to
                    // 1 through 100, which lies within the generator's own 0.5 to 500 clamp.
                    var contourCurves = MeshContourGenerator.GenerateContours(result.TerrainMesh, contourInterval);
                    result.Contours = MeshContourGenerator.ConvertToPolylines(contourCurves);

                    Console.WriteLine($"[TIME] Contours generated: {stepStopwatch.ElapsedMilliseconds}ms ({result.Contours.Count} polylines)");

                    // Clipping is skipped when no contours were produced.
                    if (clipToBounds && result.Contours.Count > 0)
                    {
                        int beforeCount = result.Contours.Count;
                        result.Contours = GeometryClipper.ClipCurvesToBounds(result.Contours, clipRadius);
                        Console.WriteLine($"[INFO] Contours clipped: {beforeCount} -> {result.Contours.Count} polylines");
                    }
                }
            }

            totalStopwatch.Stop();
            Console.WriteLine($"[TIME] ========== Total processing time: {totalStopwatch.ElapsedMilliseconds}ms ==========");
            return result;
        }
    }
}
