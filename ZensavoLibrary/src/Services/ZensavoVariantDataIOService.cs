/*
 * Turns Zensavo variant output data into Rhino layers, objects and block definitions.
 * WriteOutputVariantDataToRhino deletes the previous output layers and building position block
 * definitions. It then visits the output keys in sublayer-path order: buildings rewrite the group
 * layer through LayerHelper, variant stats fill the viewport overlay totals, and story-scope wall
 * segments go onto per-story sublayers. FindOrCreateGroupInstanceDefinition replaces one group's
 * block with a new one built from unit extrusions, walls, slabs, windows and balconies, each
 * placed on a building-story sublayer, or with a marker sphere when no building matches. Both
 * paths mark layers in use in the shared ZensavoPanelState layer settings, which decides which
 * layers survive the final ClearUnusedLayers call.
 */
using Eto.Drawing;
using EvnoLio;
using EvnoLio.Geometry;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Color = System.Drawing.Color;
using CurveOrientation = Rhino.Geometry.CurveOrientation;
using GeometryBase = Rhino.Geometry.GeometryBase;
using Mesh = Rhino.Geometry.Mesh;
using Plane = Rhino.Geometry.Plane;
using Polyline = Rhino.Geometry.Polyline;
using VariantStats = EvnoLio.VariantStats;
using Environment = System.Environment;
using Line = Rhino.Geometry.Line;

namespace Zensavo.Services
{
    /// <summary>
    /// Holds the Rhino document and panel state for the instance write path; the block-building
    /// members are static and read ZensavoPanelState.Current instead.
    /// </summary>
    public class ZensavoVariantDataIOService
    {
        // Color for regular interior walls (no scope)
        private static readonly Color UnitWallColor = Color.White;

        // Color for story-scope walls
        private static readonly Color StoryWallColor = Color.FromArgb(164, 176, 207);

        // Color for slabs
        private static readonly Color SlabColor = Color.White;

        // window color 
        private static readonly Color WindowColor = LayerHelper.windowsDisplayColor;
        /// <summary>
        /// Prefix of every building position block definition name; the full name is this prefix
        /// followed by the input group id, so each group has its own definition.
        /// </summary>
        public const string BuildingPositionBlockName = "Zensavo Building Position";

        /// <summary>
        /// Builds a story sublayer name by keeping everything from the first dash of the story id
        /// onward and prefixing the building name. For example, building "Tower" and story "b1-3"
        /// give "Tower-3". Returns null when the id is null or has no dash, and every caller skips
        /// the item in that case.
        /// </summary>
        internal static string StoryLayerName(string buildingName, string storyId)
        {
            int dash = storyId?.IndexOf("-") ?? -1;
            if (dash < 0) return null;
            return buildingName + storyId.Substring(dash);
        }
        /// <summary>
        /// Takes the part of a unit id between its first and last dash as the story suffix. For
        /// example, building "Tower" and unit "b1-3-7" give "Tower" + "-3" = "Tower-3". Ids with
        /// fewer than two dashes give null.
        /// </summary>
        internal static string UnitStoryLayerName(string buildingName, string unitId)
        {
            int firstDash = unitId?.IndexOf("-") ?? -1;
            int lastDash = unitId?.LastIndexOf("-") ?? -1;
            if (firstDash < 0 || lastDash <= firstDash) return null;
            return buildingName + unitId.Substring(firstDash, lastDash - firstDash);
        }
        /// <summary>
        /// Slab thickness of 500 mm, converted to the document's units; it is also subtracted from
        /// each story height before units are extruded.
        /// </summary>
        private static double SlabHeight => UnitHelper.GetMmValueInRhinoUnits(500);

        /// <summary>
        /// Finds or creates a sublayer under the parent layer, falling back to the layer name
        /// with the building name replaced by the building id if that lookup throws.
        /// </summary>
        private static Layer FindOrCreateBuildingSubLayer(RhinoDoc rhinoDoc, Layer parentLayer, string layerName,
            string buildingName, string buildingId, bool locked)
        {
            // If the name lookup throws InvalidOperationException, the retry swaps the building
            // name for its id. For example, "Tower-3" for building id "b1" becomes "b1-3". Any
            // exception from the retry propagates to the caller.
            try
            {
                return LayerHelper.FindOrCreateSubLayer(rhinoDoc, ZensavoPanelState.Current?.LayerSettings, parentLayer, layerName, locked);
            }
            catch (InvalidOperationException)
            {
                return LayerHelper.FindOrCreateSubLayer(rhinoDoc, ZensavoPanelState.Current?.LayerSettings, parentLayer,
                    layerName.Replace(buildingName, buildingId), locked);
            }
        }

        /// <summary>
        /// Document that all layers, objects and definitions are written into.
        /// </summary>
        private readonly RhinoDoc _rhinoDoc;
        /// <summary>
        /// Shared panel state; it supplies the input and output data, the layer settings, the
        /// overlay and the writing flag read by the tags.
        /// </summary>
        private readonly ZensavoPanelState _state;
        /// <summary>
        /// Callback run after the overlay content changes, once for the buildings key and once for
        /// the variant stats key.
        /// </summary>
        private readonly Action _toggleViewportOverlayVisibility;

        /// <summary>
        /// Stores the document, state and overlay callback; no work is done until a write method is
        /// called.
        /// </summary>
        public ZensavoVariantDataIOService(RhinoDoc rhinoDoc, ZensavoPanelState state,
            Action toggleViewportOverlayVisibility)
        {
            _rhinoDoc = rhinoDoc;
            _state = state;
            _toggleViewportOverlayVisibility = toggleViewportOverlayVisibility;
        }

        /// <summary>
        /// Reads the data from _state.OutputVariantData rather than from the argument.
        /// </summary>
        public void WriteOutputVariantDataToRhino(Dictionary<string, VariantData> outputVariantData)
        {
            // signal to the tags that we are updating rhino and they should ignore selection changes
            _state.IsWritingToRhino = true;

            // The writing flag is cleared in the finally block, so an exception (logged and
            // swallowed) or an early return inside the try (no Zensavo layer, or null output data)
            // still resets it.
            try
            {
                // Without a Zensavo root layer nothing is deleted or written.
                var zensavoLayer = LayerHelper.FindZensavoLayer(_rhinoDoc);
                if (zensavoLayer == null) return;

                // Remembering sublayer metadata and clearing the in-use marks must come first.
                // Layers marked in use during the loop survive ClearUnusedLayers at the end, and
                // the remembered metadata is restored onto the rebuilt sublayers.
                _state.LayerSettings.RememberSublayerMetaData(zensavoLayer);
                _state.LayerSettings.ClearInUse();

                // Old output layers and block definitions are removed before the null check below,
                // so a null output set still leaves the document without previous output.
                LayerHelper.DeleteOutputLayers(_rhinoDoc, zensavoLayer);
                LayerHelper.DeleteBuildingPositionDefinitions(_rhinoDoc);

                if (_state.OutputVariantData == null)
                {
                    Logging.CaptureWarning($"WriteOutputVariantDataToRhino: OutputVariantData was null");
                    return;
                }

                // Keys are visited in the order of their translated sublayer paths, so layers are
                // created in a stable order.
                var variantKeysInOrder = _state.OutputVariantData.Keys.OrderBy(x => PipelineHelper.TranslateDataPathToSubLayerPath(x));
                foreach (var variantKey in variantKeysInOrder)
                {
                    if (!_state.OutputVariantData.ContainsKey(variantKey)) continue;

                    var variantData = _state.OutputVariantData[variantKey];
                    // Entries with null data are skipped without a warning.
                    if (variantData == null) 
                    {
                        continue; 
                    }

                    // The buildings key rewrites the group layer from the input groups data. The
                    // interior block layer is marked in use first so ClearUnusedLayers keeps it.
                    if (variantKey == "outputs/buildings")
                    {
                        var interiorLayer = LayerHelper.FindLayerByFullPath(_rhinoDoc, LayerHelper.interiorBlockFullPath);
                        _state.LayerSettings.AddInUse(interiorLayer?.FullPath); // building group points

                        // Without the input groups, this key is skipped, but the loop continues
                        // with the other keys.
                        if (!_state.InputVariantData.ContainsKey("inputs/groups"))
                        {
                            string error = "WriteOutputVariantDataToRhino: missing inputs/groups";
                            Logging.CaptureWarning(error);
                            LogHelper.Debug(error);
                            continue;
                        }

                        var inputsGroupVariantData = _state.InputVariantData["inputs/groups"];

                        // The overlay is emptied before the groups are rewritten, and its
                        // visibility callback runs afterwards.
                        _state.ViewportOverlay.Clear();
                        LayerHelper.WriteInputsGroupsToRhinoLayer(_rhinoDoc, 
                                                                  inputsGroupVariantData, 
                                                                  interiorLayer, 
                                                                  _state.OutputVariantData,
                                                                  _state.Project);
                        _toggleViewportOverlayVisibility();
                    }
                    else if (variantKey == "outputs/variant_stats")
                    {
                        // The value must be a VariantStats; otherwise the member access below
                        // throws, and the catch block logs it and ends the whole write before the
                        // layer metadata is restored.
                        var variantStats = variantData.Value as VariantStats;
                        _state.ViewportOverlay.TotalGfa = variantStats.TotalGfa;
                        _state.ViewportOverlay.TotalNia = variantStats.TotalNia;
                        _state.ViewportOverlay.AverageNiaEnclosureRatio = variantStats.AverageNiaEnclosureRatio;
                        _state.ViewportOverlay.SiteArea = variantStats.SiteArea;
                        _state.ViewportOverlay.BuildingCount = variantStats.BuildingCount;
                        _toggleViewportOverlayVisibility();
                    }
                    else if (variantKey == "outputs/wall_segments")
                    {
                        // The wall segment branch indexes the buildings and stories keys directly,
                        // so both must exist in the output data or a KeyNotFoundException ends the
                        // write.
                        var wallSegments = variantData.Value as List<WallSegment>;
                        var buildings = _state.OutputVariantData["outputs/buildings"].Value as List<Building>;
                        var stories = _state.OutputVariantData["outputs/stories"].Value as List<Story>;
                        WriteStoryWallSegments(wallSegments, buildings, stories);
                    }
                }

                // Runs only when the loop finishes without an exception. Metadata is restored
                // before unused layers are cleared, so the clearing sees the current in-use marks.
                _state.LayerSettings.RestoreSublayerMetaData(zensavoLayer); 
                LayerHelper.ClearUnusedLayers(_rhinoDoc, _state.LayerSettings, zensavoLayer);

            }
            catch (Exception ex)
            {
                Logging.CaptureException(ex);
            }
            finally
            {
                _state.IsWritingToRhino = false;
            }
        }

        /// <summary>
        /// Places story-scope wall segment polylines on sublayers of the wall segments layer, one
        /// per story. When story walls are enabled, it also mirrors each story as a sublayer of the
        /// upload layer.
        /// </summary>
        private void WriteStoryWallSegments(
            List<WallSegment> wallSegments, 
            List<Building> buildings, 
            List<Story> stories)
        {
            var wallSegmentsLayer = LayerHelper.FindLayerByFullPath(_rhinoDoc, LayerHelper.wallSegmentsFullPath);

            // Groups polylines by their target layer, so each layer is written with a single call.
            var layersAndWallSegments = new Dictionary<Layer, List<object>>();
            // Maps building id to name; with duplicate ids the first building wins. A null
            // building list leaves the map empty, so raw story ids are used as layer names.
            var buildingMap = new Dictionary<string, string>();
            if (buildings != null)
            {
                foreach (var b in buildings)
                {
                    if (!buildingMap.ContainsKey(b.Id)) buildingMap.Add(b.Id, b.Name);
                }
            }

            foreach (var wallSegment in wallSegments)
            {
                // Segments of any other scope are ignored here.
                if (wallSegment.Scope != "story") continue;
                var layerName = wallSegment.StoryId;
                // The building id is the text before the first dash. For example, story "b1-3"
                // with building b1 named "Tower" gives layer "Tower-3", and an unknown building
                // keeps "b1-3". When the building is found, the story id must contain a dash or
                // the [1] index throws.
                string buildingIdFromStoryId = wallSegment.StoryId.Split('-')[0];
                if (buildingMap.ContainsKey(buildingIdFromStoryId))
                {
                    layerName = buildingMap[buildingIdFromStoryId] + "-" + wallSegment.StoryId.Split('-')[1];
                }

                // This sublayer is found or created for every story-scope segment, even when its
                // geometry turns out not to be a polyline.
                var wallSegmentLayer = LayerHelper.FindOrCreateSubLayer(_rhinoDoc, _state.LayerSettings,
                    wallSegmentsLayer, layerName, false);

                var rhinoGeometry = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(wallSegment.Segment);

                // Only polyline geometry is kept; other converted shapes are dropped.
                if (rhinoGeometry is Polyline polyline)
                {
                    if (!layersAndWallSegments.ContainsKey(wallSegmentLayer))
                        layersAndWallSegments.Add(wallSegmentLayer, new List<object>());

                    layersAndWallSegments[wallSegmentLayer].Add(polyline);
                }
            }

            var zensavoLayer = LayerHelper.FindZensavoLayer(_rhinoDoc);

            Layer storyWallsUploadLayer = null;
            if (_state.WorkWithStoryWalls)
            {
                storyWallsUploadLayer = LayerHelper.FindOrCreateSubLayer(_rhinoDoc, _state.LayerSettings, zensavoLayer,
                    LayerHelper.storyWallsUploadLayerName, false);
            }

            // With story walls off, the method returns here before any polylines are written,
            // although the segment sublayers above already exist.
            if (storyWallsUploadLayer == null) return;

            // Creates an upload sublayer for every story in the output, named the same way as the
            // segment layers, including stories without segments.
            foreach (var story in stories)
            {
                var layerName = story.Id;
                string buildingIdFromStoryId = story.Id.Split('-')[0];
                if (buildingMap.ContainsKey(buildingIdFromStoryId))
                {
                    layerName = buildingMap[buildingIdFromStoryId] + "-" + story.Id.Split('-')[1];
                }

                LayerHelper.FindOrCreateSubLayer(_rhinoDoc, _state.LayerSettings,
                storyWallsUploadLayer, layerName, false);
            }

            // Each layer's polylines are written together. A matching upload sublayer is then
            // ensured using that layer's short name.
            foreach (var storyLayer in layersAndWallSegments.Keys)
            {
                RhinoHelper.WriteRhinoGeometriesToLayer(_rhinoDoc, layersAndWallSegments[storyLayer], storyLayer, true);

                if (storyWallsUploadLayer != null)
                {
                    LayerHelper.FindOrCreateSubLayer(_rhinoDoc, _state.LayerSettings,
                        storyWallsUploadLayer, storyLayer.Name, false);
                }
            }
        }

        /// <summary>
        /// Deletes any existing definition found under the prefixed name, along with its
        /// references, quietly. It then builds a new one from the output data and project of
        /// ZensavoPanelState.Current. The return value is the index returned by
        /// InstanceDefinitions.Add.
        /// </summary>
        public static int FindOrCreateGroupInstanceDefinition(RhinoDoc rhinoDoc, int layerIndex, 
            Dictionary<string, VariantData> outputVariantData, Point3d centerPoint, InputGroup inputGroup, Project project)
        {
            var foundGroupMassModelInstanceDefinition = rhinoDoc.InstanceDefinitions.Find($"{BuildingPositionBlockName}{inputGroup}");

            if (foundGroupMassModelInstanceDefinition != null)
            {
                rhinoDoc.InstanceDefinitions.Delete(foundGroupMassModelInstanceDefinition.Index, true, true);
            }

            return CreateGroupInstanceDefinition(rhinoDoc, layerIndex, 
                ZensavoPanelState.Current?.OutputVariantData, centerPoint, inputGroup,
                ZensavoPanelState.Current?.Project);
        }

        /// <summary>
        /// Builds the block for one input group and returns the definition index. The buildings,
        /// units, variant_stats, stories and walls keys are read with the indexer, so each must be
        /// present. Any exception is rethrown to the caller.
        /// </summary>
        private static int CreateGroupInstanceDefinition(RhinoDoc rhinoDoc, int layerIndex, 
            Dictionary<string, VariantData> outputVariantData, Point3d centerPoint, InputGroup inputGroup, Project project)
        {
            try
            {
                var buildingData = outputVariantData["outputs/buildings"];
                var unitData = outputVariantData["outputs/units"];
                var variantStats = outputVariantData["outputs/variant_stats"]?.Value as VariantStats;
                var stories = (outputVariantData["outputs/stories"].Value) as List<Story>;
                // Duplicate story ids make ToDictionary throw, which ends the build.
                var storyHeightMap = stories.ToDictionary(s => s.Id, s => s.Height);

                var buildingList = buildingData.Value as List<Building>;
                var unitList = unitData.Value as List<Unit>;

                string buildingId = "";
                Mesh buildingMesh = null;
                FindBuildingMesh(centerPoint, inputGroup, buildingList, ref buildingId, ref buildingMesh);
                // An empty id means no building is tied to the group or contains its point, so a
                // marker sphere block is created instead.
                if (buildingId == "")
                {
                    return CreateFallBackSphere(rhinoDoc, layerIndex, centerPoint, inputGroup,
                        ViewportOverlayConduit.HeightAboveBuilding);
                }

                var buildingName = buildingList.Find(b => b.Id == buildingId)?.Name;

                string label = "";

                // The GFA line needs an entry for this building in the stats.
                if (variantStats != null && variantStats.GfaByBuilding.ContainsKey(buildingId))
                {
                    label = "GFA: " + RhinoHelper.NiceNumber(variantStats.GfaByBuilding[buildingId]) +
                             UnitHelper.GetUnitSquareString() + Environment.NewLine;
                }

                // NIA is shown as a percentage of GFA. For example, NIA 820 over GFA 1000 gives
                // 82%.
                if (variantStats != null && variantStats.NiaByBuilding.ContainsKey(buildingId) 
                                         && variantStats.GfaByBuilding.ContainsKey(buildingId))
                {
                    double totalBuildingGFA = variantStats.GfaByBuilding[buildingId];
                    double totalBuildingNIA = variantStats.NiaByBuilding[buildingId];

                    label += "NIA: " + RhinoHelper.NiceNumber(totalBuildingNIA / totalBuildingGFA * 100) + "%" + Environment.NewLine;
                }

                // Takes the highest story number from unit ids of the form building-story-unit.
                // The trailing dash in the prefix stops "b1" from matching units of "b10". Units
                // "b1-0-1" and "b1-4-2" give 4, reported below as 5 stories. Ids whose second part
                // does not parse are ignored.
                int totalStories = 0;
                foreach (var u in unitList)
                {
                    if (u.Id.StartsWith(buildingId + "-"))
                    {
                        var parts = u.Id.Split('-');
                        var storyNumberString = parts[1];
                        if (int.TryParse(storyNumberString, out int storyNumber))
                        {
                            if (storyNumber > totalStories) totalStories = storyNumber;
                        }
                    }
                }

                label += "Stories: " + (totalStories + 1) + Environment.NewLine;

                // buildingMesh is null here if the matched building's mesh did not convert; that
                // building then gets no height and no overlay label, and its block is still built.
                if (buildingMesh != null)
                {
                    // Height is the Z extent of the mesh's bounding box. For example, Min.Z 0 and
                    // Max.Z 30 give 30.
                    var boundingBox = buildingMesh.GetBoundingBox(true);
                    double buildingMaxZ = boundingBox.Max.Z;
                    double buildingMinZ = boundingBox.Min.Z;
                    double buildingHeight = buildingMaxZ - buildingMinZ;
                    label += "Height: " + UnitHelper.FormatHeight(buildingHeight);

                    if (label != "")
                    {
                        // The label is keyed by the group id, and its point sits above the mesh's
                        // highest vertex at the group's X and Y.
                        ZensavoPanelState.Current?.ViewportOverlay.BuildingTextAdd(label, inputGroup.Id);
                        ZensavoPanelState.Current?.ViewportOverlay.BuildingPointsAdd(
                            GetPointAboveBuilding(buildingMesh, centerPoint, ViewportOverlayConduit.HeightAboveBuilding));
                    }
                }

                // order units by story
                var geometries = new List<GeometryBase>();
                // geometries, colors and layerNames are parallel lists: index i of each describes
                // the same unit extrusion.
                var colors = new List<Color>();
                var layerNames = new List<string>();
                // Only this building's units are used below, sorted by story so the block content
                // goes bottom up.
                var orderedUnits = unitList.OrderBy(u => u.Story).ToList();

                foreach (var unit in orderedUnits)
                {
                    if (unit.Id.StartsWith(buildingId + "-"))
                    {
                        // White is kept when the unit has no program id, the project has no
                        // programs, or the id matches none.
                        Color programColor = Color.White;
                        if (unit.ProgramID != null && unit.ProgramID != "" && project.Programs != null)
                        {
                            var program = project.Programs.Find(x => x.Id == unit.ProgramID);
                            if (program != null)
                            {
                                programColor = GeometryHelper.FromZensavoColor(program.Color);
                            }
                        }

                        // The unit polygon must be a Polygon or the cast throws; its first
                        // polyline becomes the solid and each later one is cut from it.
                        var polygon = (Polygon)unit.Polygon;
                        var polylinesAsCurves = polygon.Polylines.Select(polyline =>
                        {
                            Polyline rhinoPolyline = (Polyline)RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(polyline);
                            return rhinoPolyline.ToPolylineCurve();
                        });

                        // This default of 3000 mm is used only when the story has no recorded
                        // height; after the slab is taken off below, the extrusion is 2500 mm, as
                        // for a recorded 3000 mm story.
                        double storyHeight = UnitHelper.GetMmValueInRhinoUnits(3000);
                        if (storyHeightMap.ContainsKey(unit.StoryId)) { storyHeight = storyHeightMap[unit.StoryId]; }

                        // For example, a 3000 mm story less the 500 mm slab gives a 2500 mm
                        // extrusion.
                        double extrusionHeight = storyHeight - SlabHeight;

                        Brep combinedBrep = null;
                        foreach (var curve in polylinesAsCurves)
                        {
                            // this is needed to ensure that the inner polyline is treated as inner and not outer
                            var curveOrientation = curve.ClosedCurveOrientation();
                            // Reversing clockwise curves gives every loop the same orientation, so
                            // every extrusion rises the same way from its plane.
                            if (curveOrientation == CurveOrientation.Clockwise) curve.Reverse();

                            if (combinedBrep == null)
                                combinedBrep = Extrusion.Create(curve, extrusionHeight, true).ToBrep();
                            else
                            {
                                var newBrepExtrusion = Extrusion.Create(curve, extrusionHeight, true).ToBrep();

                                // Each later loop is extruded and subtracted from the solid built
                                // so far.
                                var breps = Brep.CreateBooleanDifference(combinedBrep, newBrepExtrusion,
                                    rhinoDoc.ModelAbsoluteTolerance);

                                // When the difference fails or splits the solid, the warning is
                                // logged and the previous solid is kept, so that loop leaves no
                                // hole.
                                if (breps == null || breps.Length != 1)
                                {
                                    Logging.CaptureWarning(
                                        $"CreateGroupInstanceDefinition Program Brep, Boolean Difference resulted in {breps?.Length} new geometries");
                                    continue;
                                }

                                combinedBrep = breps[0];
                            }
                        }

                        // Units whose story id has no dash, or whose extrusion failed, are logged
                        // and left out of the block.
                        var layerName = StoryLayerName(buildingName, unit.StoryId);
                        if (combinedBrep != null && layerName != null)
                        {
                            geometries.Add(combinedBrep);
                            colors.Add(programColor);
                            layerNames.Add(layerName);
                        }
                        else
                        {
                            LogHelper.Debug("Could not create program extrusion for building " + buildingName);
                        }

                    }
                }

                // Program attributes are created for exactly the geometries gathered so far,
                // keeping the parallel lists aligned.
                int countGeometriesSoFar = geometries.Count;

                // Attributes are appended in the same order as the geometry groups joined at the
                // end: program, story walls, unit walls, slabs, windows, then balconies.
                // InstanceDefinitions.Add pairs them by index.
                var attributes = new List<ObjectAttributes>();

                var programsLayer = LayerHelper.FindLayerByFullPath(rhinoDoc, LayerHelper.programsFullPath);
                // The programs layer must exist, since its FullPath is read without a null check.
                ZensavoPanelState.Current?.LayerSettings.AddInUse(programsLayer.FullPath);

                for (int i = 0; i < countGeometriesSoFar; i++)
                {
                    var storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, programsLayer, layerNames[i], buildingName, buildingId, false);
                    ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);

                    // ColorFromObject makes the program color set on the object override the layer
                    // color.
                    attributes.Add(new ObjectAttributes() { LayerIndex = storyLayer.Index, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = colors[i] });
                }

                // wall geometries
                var storyWallGeometries = new List<GeometryBase>();
                var unitWallGeometries = new List<GeometryBase>();
                var storyWallLayerNames = new List<string>();
                var unitWallLayerNames = new List<string>();

                var walls = outputVariantData["outputs/walls"]?.Value as List<Wall>;
                if (walls != null && walls.Count > 0)
                {
                    // Walls are sorted by story and filtered to this building. Those whose mesh
                    // does not convert are skipped.
                    var orderedWalls = walls.OrderBy(w => w.Story).ToList();
                    foreach (var wall in orderedWalls)
                    {
                        if (wall.BuildingId != buildingId) continue;

                        var wallMesh = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(wall.Mesh) as Mesh;
                        if (wallMesh == null) continue;

                        // A zero angle tolerance unwelds every edge and recomputes normals, so
                        // each face shades flat.
                        wallMesh.Unweld(0.0, true);

                        // Story-scope walls go on the story layer and unit-scope walls on the
                        // story taken from the unit id. Other scopes, and ids that yield no name,
                        // are dropped.
                        if (wall.Scope == "story")
                        {
                            var storyLayerName = StoryLayerName(buildingName, wall.StoryId);
                            if (storyLayerName == null) continue;

                            storyWallGeometries.Add(wallMesh);
                            storyWallLayerNames.Add(storyLayerName);
                        }
                        else if (wall.Scope == "unit")
                        {
                            var unitLayerName = UnitStoryLayerName(buildingName, wall.UnitId);
                            if (unitLayerName == null) continue;

                            unitWallGeometries.Add(wallMesh);
                            unitWallLayerNames.Add(unitLayerName);
                        }
                    }
                }

                var structureLayer = LayerHelper.FindLayerByFullPath(rhinoDoc,
                    LayerHelper.structureFullPath);

                // Story walls get a color distinct from unit walls. Their layers are found or
                // created per wall, so one layer can be visited many times.
                for (int i = 0; i < storyWallGeometries.Count; i++)
                {
                    var storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, structureLayer, storyWallLayerNames[i],
                        buildingName, buildingId, false);
                    ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);

                    attributes.Add(new ObjectAttributes() { LayerIndex = storyLayer.Index, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = StoryWallColor });
                }

                for (int i = 0; i < unitWallGeometries.Count; i++)
                {
                    var storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, structureLayer, unitWallLayerNames[i],
                        buildingName, buildingId, false);
                    ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);

                    attributes.Add(new ObjectAttributes() { LayerIndex = storyLayer.Index, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = UnitWallColor });
                }

                var slabGeometries = new List<GeometryBase>();
                var slabLayerNames = new List<string>();
                // One slab per story of this building, made from the story's interior polygon at
                // slab thickness. A failed slab is logged and skipped.
                foreach (var story in stories)
                {
                    var slabLayerName = StoryLayerName(buildingName, story.Id);
                    if (story.BuildingId != buildingId || slabLayerName == null) continue;

                    Brep slabBrep = RhinoHelper.PolygonToSlab(story.InteriorPolygon as Polygon, SlabHeight);
                    if (slabBrep == null)
                    {
                        Logging.CaptureWarning("CreateGroupInstanceDefinition could not create slab for story " + story.Id);
                        continue;
                    }

                    slabGeometries.Add(slabBrep);
                    slabLayerNames.Add(slabLayerName);
                }

                for (int i = 0; i < slabGeometries.Count; i++)
                {
                    // Slab sublayers are created locked, unlike the wall and program sublayers.
                    var storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, structureLayer, slabLayerNames[i],
                        buildingName, buildingId, true);
                    ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);

                    attributes.Add(new ObjectAttributes() { LayerIndex = storyLayer.Index, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = SlabColor });
                }

                // window geometries
                var windowGeometries = new List<GeometryBase>();
                var windowLayerNames = new List<string>();

                // Windows are optional: a missing key or a non-window value adds nothing.
                if (outputVariantData.TryGetValue("outputs/window_instances", out var variantData)
                    && variantData?.Value is List<Window> windows)
                {
                    foreach (var window in windows)
                    {
                        // A window needs a story id in this building and a definition known to
                        // WindowHelper. A single window can add several geometries, each tagged
                        // with the same story layer name.
                        if (window.StoryId == null || !window.StoryId.StartsWith(buildingId + "-")) continue;
                        if (!WindowHelper.WindowDefinitions.ContainsKey(window.DefinitionId)) continue;

                        var storyLayerName = StoryLayerName(buildingName, window.StoryId);
                        if (storyLayerName == null) continue;

                        var listOfGeometries = WindowHelper.GetWindow3DGeometry(window);
                        foreach (var windowGeometry in listOfGeometries) 
                        { 
                            windowGeometries.Add(windowGeometry);
                            windowLayerNames.Add(storyLayerName);
                        }
                    }
                }

                // windows
                Layer windowsDisplayLayer = LayerHelper.FindLayerByFullPath(rhinoDoc, LayerHelper.windowsDisplayFullPath);
                // The window display layer is created under the interior block layer when missing,
                // even if this building has no windows.
                if (windowsDisplayLayer == null)
                {
                    windowsDisplayLayer = LayerHelper.FindOrCreateSubLayer(
                        rhinoDoc, ZensavoPanelState.Current?.LayerSettings,
                        LayerHelper.FindLayerByFullPath(rhinoDoc, LayerHelper.interiorBlockFullPath),
                        LayerHelper.windowsDisplayLayerName, false);
                }
                // Caches story layers by name, so each is looked up and marked in use once,
                // however many window parts share it.
                var storyWindowLayers = new Dictionary<string, Layer>();
                for (int i = 0; i < windowGeometries.Count; i++)
                {
                    if (!storyWindowLayers.TryGetValue(windowLayerNames[i], out var storyLayer))
                    {
                        storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, windowsDisplayLayer, windowLayerNames[i], buildingName, buildingId, true);
                        storyWindowLayers[windowLayerNames[i]] = storyLayer;
                        ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);
                    }
                    attributes.Add(new ObjectAttributes()
                    {
                        LayerIndex = storyLayer.Index,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = WindowColor
                    });
                }

                // Balcony geometries
                var balconyGeometries = new List<GeometryBase>();
                var balconyLayerNames = new List<string>();
                var balconyColors = new List<Color>();

                if (outputVariantData.TryGetValue("outputs/balconies", out var balconyVariantData)
                    && balconyVariantData?.Value is List<Balcony> balconies)
                {
                    foreach (var balcony in balconies)
                    {
                        // A null balcony gives a null id, which never equals the non-empty
                        // building id, so it is skipped.
                        if (balcony?.BuildingId != buildingId) continue;
                        if (balcony.Meshes == null) continue;
                        var storyLayerName = StoryLayerName(buildingName, balcony.StoryId);
                        if (storyLayerName == null) continue;

                        // Each balcony's color comes from its space type and program through
                        // BalconyHelper; the label it returns is not used here.
                        BalconyHelper.Describe(project, balcony.SpaceTypeId, balcony.ProgramId, out string balconyLabel, out Color balconyColor);

                        foreach (var meshGeo in balcony.Meshes)
                        {
                            var rhinoGeo = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(meshGeo) as GeometryBase;
                            if (rhinoGeo == null) continue;

                            var mesh = rhinoGeo as Mesh;
                            // Meshes are unwelded for flat shading, as walls are; other geometry
                            // is added unchanged.
                            if (mesh != null) mesh.Unweld(0.0, true);

                            balconyGeometries.Add(rhinoGeo);
                            balconyLayerNames.Add(storyLayerName);
                            balconyColors.Add(balconyColor);
                        }
                    }
                }

                // Unlike the window layer, the balcony display layer is only found or created when
                // there is balcony geometry.
                if (balconyGeometries.Count > 0)
                {
                    Layer balconiesDisplayLayer = LayerHelper.FindLayerByFullPath(rhinoDoc, LayerHelper.balconiesDisplayFullPath);
                    if (balconiesDisplayLayer == null)
                    {
                        balconiesDisplayLayer = LayerHelper.FindOrCreateSubLayer(
                            rhinoDoc, ZensavoPanelState.Current?.LayerSettings,
                            LayerHelper.FindLayerByFullPath(rhinoDoc, LayerHelper.interiorBlockFullPath),
                            LayerHelper.balconiesDisplayLayerName, false);
                    }
                    var storyBalconyLayers = new Dictionary<string, Layer>();
                    for (int i = 0; i < balconyGeometries.Count; i++)
                    {
                        if (!storyBalconyLayers.TryGetValue(balconyLayerNames[i], out var storyLayer))
                        {
                            storyLayer = FindOrCreateBuildingSubLayer(rhinoDoc, balconiesDisplayLayer,
                                balconyLayerNames[i], buildingName, buildingId, true);
                            storyBalconyLayers[balconyLayerNames[i]] = storyLayer;
                            ZensavoPanelState.Current?.LayerSettings.AddInUse(storyLayer.FullPath);
                        }
                        attributes.Add(new ObjectAttributes()
                        {
                            LayerIndex = storyLayer.Index,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = balconyColors[i]
                        });
                    }
                }

                // The join order must match the order in which attributes were appended, or
                // objects would take the wrong layer and color.
                var combinedGeometryOnZensavoLayer = new List<GeometryBase>();
                combinedGeometryOnZensavoLayer.AddRange(geometries);          // program
                combinedGeometryOnZensavoLayer.AddRange(storyWallGeometries); // building
                combinedGeometryOnZensavoLayer.AddRange(unitWallGeometries);  // building
                combinedGeometryOnZensavoLayer.AddRange(slabGeometries);      // building
                combinedGeometryOnZensavoLayer.AddRange(windowGeometries);    // windows
                combinedGeometryOnZensavoLayer.AddRange(balconyGeometries);   // balconies

                // The definition's base point is the group's center point, and its name repeats
                // the prefix plus group id that FindOrCreateGroupInstanceDefinition looks up.
                return rhinoDoc.InstanceDefinitions.Add(BuildingPositionBlockName + inputGroup.Id,
                    "", centerPoint, combinedGeometryOnZensavoLayer, attributes);

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a marker block for a group that matches no building. It holds a 1500 mm sphere at
        /// the group point, a line up to a text dot placed above it, and the text dot itself. All
        /// of them go on the given layer.
        /// </summary>
        private static int CreateFallBackSphere(RhinoDoc rhinoDoc, int layerIndex, Point3d centerPoint,
                                                InputGroup inputGroup, double heightAboveBuilding)
        {
            Sphere sphere = new Sphere(centerPoint, UnitHelper.GetMmValueInRhinoUnits(1500));
            var sphereBrep = Brep.CreateFromSphere(sphere);

            // The dot sits heightAboveBuilding above the sphere brep's highest vertex, directly
            // over the center.
            Point3d labelPoint = GetPointAboveBuilding(sphereBrep, centerPoint, heightAboveBuilding);
            TextDot textDot = new TextDot(
                "Interior anchor point from deleted building." + Environment.NewLine +
                "Move into empty building mass to activate or" + Environment.NewLine + 
                "go to massing in the Zensavo web app to remove.",
                labelPoint);

            Line crvToLabel = new Line(centerPoint, labelPoint);

            var groupGeometries = new List<GeometryBase>() {
                            sphereBrep, crvToLabel.ToNurbsCurve(), textDot
                        };
            var attributes = new List<ObjectAttributes>();
            // One attribute per geometry, all on the given layer, so the counts passed to Add
            // match.
            for (int i = 0; i < groupGeometries.Count; i++)
            {
                attributes.Add(new ObjectAttributes() { LayerIndex = layerIndex });
            }

            return rhinoDoc.InstanceDefinitions.Add(BuildingPositionBlockName + inputGroup.Id,
                "", centerPoint, groupGeometries, attributes);
        }

        /// <summary>
        /// The first building tied to the group id wins, even if its mesh does not convert.
        /// Otherwise, the first building whose mesh contains the point is chosen. buildingMesh
        /// holds the mesh of the building last tested, or null when that mesh does not convert.
        /// </summary>
        private static void FindBuildingMesh(Point3d centerPoint, InputGroup inputGroup, List<Building> buildingList, 
            ref string buildingId, ref Mesh buildingMesh)
        {
            // Each tested building overwrites buildingMesh, so after a loop with no match
            // buildingId keeps its incoming value while the mesh holds the last converted one.
            foreach (var building in buildingList)
            {
                if (building.InputGroupId != null && building.InputGroupId == inputGroup.Id)
                {
                    var rhinoGeometry = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(building.Mesh);
                    if (rhinoGeometry is Mesh mesh)
                    {
                        buildingMesh = mesh; 
                    }
                    else buildingMesh = null;
                    buildingId = building.Id;
                    break;
                }
                else
                {
                    var rhinoGeometry = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(building.Mesh);
                    if (rhinoGeometry is Mesh mesh)
                    {
                        buildingMesh = mesh;
                    }
                    else buildingMesh = null;
               
                    if (buildingMesh == null) continue;

                    // With strictlyIn set to true, a point lying on the mesh surface within the
                    // tolerance counts as outside.
                    bool isPointInside = buildingMesh.IsPointInside(centerPoint, RhinoMath.SqrtEpsilon, true);
                    if (isPointInside)
                    {
                        buildingId = building.Id;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the center's X and Y at the highest brep vertex plus the offset. For example, a
        /// top vertex at Z 30 and an offset of 5 give Z 35.
        /// </summary>
        private static Point3d GetPointAboveBuilding(Brep buildingBrep, Point3d centerPoint, double heightAboveBuilding)
        {
            double max = double.MinValue;
            foreach (var vertex in buildingBrep.Vertices)
            {
                if (vertex.Location.Z > max) max = vertex.Location.Z;
            }

            return new Point3d(centerPoint.X, centerPoint.Y, max + heightAboveBuilding);
        }

        /// <summary>
        /// Mesh variant of the same rule. A mesh without vertices leaves max at double.MinValue, so
        /// the offset is added to that value.
        /// </summary>
        private static Point3d GetPointAboveBuilding(Mesh buildingMesh, Point3d centerPoint, double heightAboveBuilding)
        {
            double max = double.MinValue;
            foreach (var vertex in buildingMesh.Vertices)
            {
                if (vertex.Z > max) max = vertex.Z;
            }

            return new Point3d(centerPoint.X, centerPoint.Y, max + heightAboveBuilding);
        }
    }
}
