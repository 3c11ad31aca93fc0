/*
 * Downloads the plan outputs of one variant and draws them into a Rhino document as flattened
 * curves, planar breps, text and block instances under a new timestamped layer tree. Import
 * fetches the data, creates the layers, then calls the Create* steps in a fixed order. CreateWalls
 * must run first, because it alone measures the extent of all wall outlines and returns the cell
 * step sizes and bounding box that every later step uses. Each item is placed in a grid cell whose
 * column is the building number and whose row is the story number, both parsed from dash-separated
 * ids, and its Z is subtracted so it lies at Z 0. The static ImportLayerName is set at the start
 * of each import and read by every step to find its layers.
 */
using Rhino;

using EvnoLio;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using System.Drawing;
using EvnoLio.Geometry;

using Layer = Rhino.DocObjects.Layer;
using Polyline = Rhino.Geometry.Polyline;
using GeometryBase = Rhino.Geometry.GeometryBase;
using Environment = System.Environment;

namespace Zensavo
{
    /// <summary>
    /// All members are static; the only mutable state is ImportLayerName, which Import sets before
    /// any layer lookup.
    /// </summary>
    public static class Import2d
    {
        /// <summary>
        /// Sizes in millimetres: the gap added between cells in X and Y, the padding added around
        /// the measured wall extent, and the text heights for layout data, program labels and space
        /// labels.
        /// </summary>
        private static readonly double _xMargin = 5000;
        private static readonly double _yMargin = 5000;
        private static readonly double _boundingBoxInflate = 5000;
        private static readonly double _buildingDataTextHeight = 500;
        private static readonly double _programTextHeight = 250;
        private static readonly double _spaceTextHeight = 100;
        private static readonly Color defaultColor = System.Drawing.Color.Black;
        /// <summary>
        /// Black at alpha 45 of 255, used only for the walls, doors and objects parent layers in
        /// CreateLayers; their sub-layers get defaultColor because the name match there is exact.
        /// </summary>
        private static readonly Color buildingInteriorColor = System.Drawing.Color.FromArgb(45, 0, 0, 0);
        /// <summary>
        /// Mirrors Y while keeping X and Z; CreateObjects applies it to flipped plan objects in the
        /// block's own coordinates, before translation and rotation.
        /// </summary>
        private static Transform flipTransform = Transform.Diagonal(1, -1, 1);

        /// <summary>
        /// Each property passes its millimetre constant through UnitHelper on every read instead of
        /// caching the result.
        /// </summary>
        private static double XMargin => UnitHelper.GetMmValueInRhinoUnits(_xMargin);
        private static double YMargin => UnitHelper.GetMmValueInRhinoUnits(_yMargin);
        private static double BoundingBoxInflate => UnitHelper.GetMmValueInRhinoUnits(_boundingBoxInflate);
        private static double BuildingDataTextHeight => UnitHelper.GetMmValueInRhinoUnits(_buildingDataTextHeight);
        private static double ProgramTextHeight => UnitHelper.GetMmValueInRhinoUnits(_programTextHeight);
        private static double SpaceTextHeight => UnitHelper.GetMmValueInRhinoUnits(_spaceTextHeight);

        /// <summary>
        /// Set by Import to the prefix plus the time to the minute; every layer lookup below builds
        /// full paths from it, so it must be set before CreateLayers and any Create* step. Two
        /// imports in the same minute get the same name and share the existing layers.
        /// </summary>
        public static string ImportLayerName { get; set; }
        public static readonly string ImportLayerNamePrefix = "Zensavo 2d Import ";


        // Paths to use for data fetching
        public static readonly string[] DATA_PATHS = new string[]
        {
            "outputs/walls",
            "outputs/units",
            "outputs/spaces",
            "outputs/buildings",
            "outputs/stories",
            "outputs/transition_instances",
            "outputs/window_instances",
            "outputs/plan_object_instances",
            "outputs/balconies"
        };

        /// <summary>
        /// Sub-layers created under the import layer; a '/' becomes the '::' nesting separator in
        /// FindOrCreateSubLayer, so "walls/outer" ends up as a child of "walls". Each Create* step
        /// looks its layer up by the matching full path and skips its work if the lookup fails.
        /// </summary>
        public static readonly string[] LAYERS = new string[]
        {
            "layout",
            "layout/data",
            "walls",
            "walls/outer",
            "walls/story",
            "walls/unit",
            "doors",
            "windows",
            "objects",
            "programs",
            "programs/text",
            "programs/unit",
            "space types",
            "space types/text",
            "space types/space",
            "balconies"
        };

        /// <summary>
        /// One item waiting to be placed in a story cell. Either Geometry is set, or
        /// InstanceDefinitionIndex and InstanceDefinitionTransform are set for a block. Building and
        /// Story pick the cell in the layout grid.
        /// </summary>
        public struct GeometryBaseStory
        {
            /// <summary>
            /// Building and Story are the numbers parsed from the item's id; MoveAndWriteToLayer
            /// multiplies them by the column and row step sizes.
            /// </summary>
            public int Building;
            public int Story;
            public GeometryBase Geometry;
            /// <summary>
            /// Null for plain geometry; when set and Geometry is null, MoveAndWriteToLayer inserts
            /// a block of this definition and applies InstanceDefinitionTransform before the cell
            /// offset.
            /// </summary>
            public int? InstanceDefinitionIndex;
            public Transform InstanceDefinitionTransform;
            /// <summary>
            /// Set per item so one list can mix layers, as CreateWalls does with story, unit and
            /// outer walls.
            /// </summary>
            public int LayerIndex;
        }

        /// <summary>
        /// Runs the whole import. Failures while fetching happen before the undo record starts and
        /// propagate to the caller; failures inside the drawing steps are caught, logged and shown,
        /// and whatever was already added stays in the document within the undo record. onProgress
        /// receives percentages, first after the manifest and then once per downloaded path.
        /// </summary>
        public static async Task Import(Action<int> onProgress, RhinoDoc rhinoDoc, Project project, Variant variant)
        {
            var sw = Stopwatch.StartNew();
            ImportLayerName = ImportLayerNamePrefix + DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            LogHelper.Debug($"Import2d starting", "[Zensavo] ");
            var variantDataInfo = await SyncHelper.FetchManifestData(variant.Id, RhinoHelper.PluginConfig);
            var totalCount = DATA_PATHS.Length;
            // With nine paths this reports Convert.ToInt32(100 / 9.0) = 11 once the manifest is
            // in; DownloadVariantData then reports up to 100, which it reaches only if all nine
            // paths are in the manifest.
            onProgress(Convert.ToInt32(1.0 / totalCount * 100));
            // Keyed by the DATA_PATHS string; a path absent from the manifest is absent here too,
            // and each Create* step checks for its own key.
            var variantData = await DownloadVariantData(variantDataInfo, onProgress);

            var planObjectsList = await SyncHelper.FetchPlanObjectTemplate(variant.ProjectId, RhinoHelper.PluginConfig);
            // Templates are keyed by Id; when several share an Id, the first one in the fetched
            // list wins.
            var planObjects = planObjectsList.GroupBy(planObject => planObject.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Begun once the downloads are done, so a failed download leaves no open record and
            // edits made meanwhile stay out of it.
            uint undoRecord = rhinoDoc.BeginUndoRecord("Import2d");
            // Raised for the duration of the document writes and cleared on every exit path below.
            ZensavoPanelState.Current.IsWritingToRhino = true;
            try
            {
                // Layers must exist before any Create* step, since each one finds its target layer
                // by full path and returns early when it is missing.
                CreateLayers(rhinoDoc);
                (var xModifier, var yModifier, var boundingBox) = CreateWalls(rhinoDoc, variantData);
                // CreateWalls returns BoundingBox.Empty when walls, stories or one of their layers
                // are missing, and without a box there is no grid to lay out.
                if (!boundingBox.IsValid)
                {
                    UIThreadHelper.ShowError("Bounding box is not valid, aborting import", "Invalid Bounding Box");
                    ZensavoPanelState.Current.IsWritingToRhino = false;
                    // Done here by hand because this return inside the try skips the flag reset
                    // and EndUndoRecord that follow the catch.
                    rhinoDoc.EndUndoRecord(undoRecord);
                    return;
                }
                // All steps share one try, so an exception in any of them stops the steps after it
                // while keeping what earlier steps added.
                CreateFrame(rhinoDoc, variantData, xModifier, yModifier, boundingBox);
                CreatePrograms(rhinoDoc, variantData, project.Programs, xModifier, yModifier);
                CreateSpaces(rhinoDoc, variantData, project.SpaceTypes, xModifier, yModifier);
                CreateLayoutData(rhinoDoc, variantData, xModifier, yModifier, project.Name, variant.Name, boundingBox);
                CreateDoors(rhinoDoc, variantData, xModifier, yModifier);
                CreateWindows(rhinoDoc, variantData, xModifier, yModifier);
                CreateBalconies(rhinoDoc, variantData, project, xModifier, yModifier);
                CreateObjects(rhinoDoc, variantData, xModifier, yModifier, planObjects);
            }
            catch (Exception ex)
            {
                // The exception is reported and swallowed, so the method still clears the flag,
                // closes the undo record and redraws.
                Logging.CaptureException(ex);
                UIThreadHelper.ShowError(ex.Message, "Import 2D failed");
            }
            ZensavoPanelState.Current.IsWritingToRhino = false;
            rhinoDoc.EndUndoRecord(undoRecord);
            sw.Stop();
            LogHelper.Debug($"Import2d finished in {sw.ElapsedMilliseconds}ms", "[Zensavo] ");
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Draws one rectangle per story, the inflated wall bounding box moved into that story's
        /// cell on the layout layer. It uses the first four corners GetCorners returns and repeats
        /// corners[0] to close the outline; passing corners[0].Z as z makes TranslateXY cancel
        /// their Z so the frame lies at Z 0.
        /// </summary>
        private static void CreateFrame(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, double xModifier, double yModifier, BoundingBox boundingBox)
        {
            var corners = boundingBox.GetCorners();
            if (corners == null || corners.Length < 4)
            {
                LogHelper.WriteError("CreateFrame: Invalid bounding box corners");
                return;
            }

            List<Point3d> framePts = new List<Point3d>() { corners[0], corners[1], corners[2], corners[3], corners[0] };

            var layerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::layout", -1);
            if (layerIndex == -1)
            {
                LogHelper.WriteError("CreateFrame: Failed to find layout layer");
                return;
            }

            if (!variantData.ContainsKey("outputs/stories"))
            {
                LogHelper.WriteError("CreateFrame: variantData does not contain 'outputs/stories' key");
                return;
            }

            var storyList = variantData["outputs/stories"].Value as List<EvnoLio.Story>;
            if (storyList == null)
            {
                LogHelper.WriteError("CreateFrame: stories list is null");
                return;
            }

            var attr = new ObjectAttributes { LayerIndex = layerIndex };

            // Every story reuses the same points, but a new PolylineCurve is built each time
            // because Transform moves the curve in place.
            foreach (var story in storyList)
            {
                var building = BuildingId(story.Id);
                var storyId = StoryId(story.Id);

                var piece = new PolylineCurve(framePts);
                var translation = TranslateXY(building, storyId, xModifier, yModifier, corners[0].Z);
                piece.Transform(translation);
                rhinoDoc.Objects.Add(piece, attr);
            }
        }

        /// <summary>
        /// Places plan objects as block instances. Each template becomes one instance definition
        /// named template name followed by template id, created on first use and found again by
        /// that name afterwards, including definitions left by earlier imports in the same
        /// document. Instances with no template id, an id not in planObjects, or a short Location
        /// or Direction are skipped.
        /// </summary>
        private static void CreateObjects(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, double xModifier, double yModifier, Dictionary<string, FurnitureObject> planObjects)
        {
            // A missing key returns silently here, while the other steps log it.
            if (!variantData.ContainsKey("outputs/plan_object_instances"))
                return;

            var planObjectInstanceList = variantData["outputs/plan_object_instances"].Value as List<EvnoLio.PlanObjectInstance>;
            if (planObjectInstanceList == null)
            {
                LogHelper.WriteError("CreateObjects: plan object instances list is null");
                return;
            }

            var layerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::objects", -1);
            if (layerIndex == -1)
            {
                LogHelper.WriteError("CreateObjects: Failed to find objects layer");
                return;
            }

            var geometries = new List<GeometryBaseStory>();

            foreach (var planObjectInstance in planObjectInstanceList)
            {
                if (planObjectInstance == null || planObjectInstance.PlanObjectTemplateId == null)
                    continue;

                if (!planObjects.ContainsKey(planObjectInstance.PlanObjectTemplateId))
                    continue;

                // Name plus id keeps definitions apart when two templates share a display name.
                var instanceDefinitionName = planObjects[planObjectInstance.PlanObjectTemplateId].Name + planObjectInstance.PlanObjectTemplateId;

                var instanceDefinitionIndex = rhinoDoc.InstanceDefinitions.Find(instanceDefinitionName)?.Index;
                if (instanceDefinitionIndex == null)
                {
                    // Converts the template's Shape2d; polylines are turned into PolylineCurve
                    // objects because the definition takes GeometryBase items, other geometry is
                    // kept as is, and anything else is dropped.
                    var instanceGeometries = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(planObjects[planObjectInstance.PlanObjectTemplateId].Shape2d, true);
                    if (instanceGeometries == null)
                    {
                        LogHelper.WriteError($"CreateObjects: Failed to convert geometry for plan object {planObjectInstance.PlanObjectTemplateId}");
                        continue;
                    }

                    var geometriesList = new List<GeometryBase>();
                    var attrs = new List<ObjectAttributes>();

                    if (instanceGeometries != null)
                    {
                        foreach (var x in instanceGeometries)
                        {
                            if (x is Polyline polyline)
                            {
                                geometriesList.Add(polyline.ToPolylineCurve());
                            }
                            else if (x is GeometryBase geometryBase)
                            {
                                var attr = new ObjectAttributes { LayerIndex = layerIndex };
                                geometriesList.Add(geometryBase);
                                attrs.Add(attr);
                            }
                        }
                    }

                    // The base point is the origin, so the template's own coordinates become the
                    // block's local coordinates that the transform below positions.
                    instanceDefinitionIndex = rhinoDoc.InstanceDefinitions.Add(
                        instanceDefinitionName,
                        planObjects[planObjectInstance.PlanObjectTemplateId].Name,
                        new Point3d(0, 0, 0),
                        geometriesList,
                        attrs);
                }

                if (planObjectInstance.Location == null || planObjectInstance.Location.Length < 3 || planObjectInstance.Direction == null || planObjectInstance.Direction.Length < 2)
                {
                    LogHelper.WriteError("CreateObjects: Invalid location or direction for plan object instance");
                    continue;
                }

                Point3d location = new Point3d(planObjectInstance.Location[0], planObjectInstance.Location[1], planObjectInstance.Location[2]);

                // Heading of the Direction vector in radians; for example Direction (0, 1) gives
                // Atan2(1, 0) = π/2, a quarter turn counterclockwise.
                var angle = Math.Atan2(planObjectInstance.Direction[1], planObjectInstance.Direction[0]);
                var rotationTransform = Transform.Rotation(angle, location);
                var translationTransform = Transform.Translation(location.X, location.Y, 0);
                // The right-hand factor acts first: the block is moved from the origin to the
                // location's X and Y, then rotated about the location, so it turns in place.
                // Location's Z is not used by the move.
                var transform = rotationTransform * translationTransform;

                // Multiplying on the right makes the Y mirror act first, in the block's own frame,
                // before the move and rotation.
                if (planObjectInstance.IsFlipped)
                    transform *= flipTransform;

                // The cell comes from the instance's StoryId, not from its own id.
                geometries.Add(new GeometryBaseStory()
                {
                    InstanceDefinitionIndex = instanceDefinitionIndex,
                    InstanceDefinitionTransform = transform,
                    Building = BuildingId(planObjectInstance.StoryId),
                    Story = StoryId(planObjectInstance.StoryId),
                    LayerIndex = layerIndex
                });
            }

            // Adds each block instance with the cell offset applied after its own transform.
            MoveAndWriteToLayer(rhinoDoc, geometries, xModifier, yModifier);
        }

        /// <summary>
        /// Draws door geometry for each transition. Transitions whose DefinitionId is known to
        /// DoorHelper use its generated geometry; others fall back to converting FrontSidePolygon.
        /// Only a List&lt;object&gt; result is used; polylines become PolylineCurve objects, other
        /// GeometryBase items are kept, and anything else is dropped.
        /// </summary>
        private static void CreateDoors(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, double xModifier, double yModifier)
        {
            if (!variantData.ContainsKey("outputs/transition_instances"))
            {
                LogHelper.WriteError("CreateDoors: variantData does not contain 'outputs/transition_instances' key");
                return;
            }

            var transitionInstanceList = variantData["outputs/transition_instances"].Value as List<EvnoLio.Transition>;
            if (transitionInstanceList == null)
            {
                LogHelper.WriteError("CreateDoors: transitions list is null");
                return;
            }

            var layerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::doors", -1);
            if (layerIndex == -1)
            {
                LogHelper.WriteError("CreateDoors: Failed to find doors layer");
                return;
            }

            var geometries = new List<GeometryBaseStory>();

            foreach (var transition in transitionInstanceList)
            {
                var obj = DoorHelper.DoorDefinitions.ContainsKey(transition.DefinitionId) ? DoorHelper.GetDoorGeometry(transition) : RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(transition.FrontSidePolygon, false);

                if (!(obj is List<object> convertedGeometries))
                    continue;

                foreach (var x in convertedGeometries)
                {
                    if (x is Polyline polyline)
                    {
                        var newGeometry = new PolylineCurve(polyline);
                        geometries.Add(new GeometryBaseStory() { Geometry = newGeometry, Story = StoryId(transition.StoryId), Building = BuildingId(transition.StoryId), LayerIndex = layerIndex });
                    }
                    else
                    {
                        if (!(x is GeometryBase geometryBase))
                            continue;

                        geometries.Add(new GeometryBaseStory() { Geometry = geometryBase, Story = StoryId(transition.StoryId), Building = BuildingId(transition.StoryId), LayerIndex = layerIndex });
                    }
                }
            }

            MoveAndWriteToLayer(rhinoDoc, geometries, xModifier, yModifier);
        }

        /// <summary>
        /// Draws window geometry from WindowHelper for each window whose DefinitionId is a known
        /// window definition; windows with an unknown definition are skipped without logging.
        /// </summary>
        private static void CreateWindows(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, double xModifier, double yModifier)
        {
            if (!variantData.TryGetValue("outputs/window_instances", out VariantData windowVariantData))
            {
                LogHelper.WriteError("CreateWindows: variantData does not contain 'outputs/window_instances' key");
                return;
            }

            if (!(windowVariantData.Value is List<EvnoLio.Window> windowInstanceList))
            {
                LogHelper.WriteError("CreateWindows: windows list is null");
                return;
            }

            var layerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::windows", -1);
            if (layerIndex == -1)
            {
                LogHelper.WriteError("CreateWindows: Failed to find windows layer");
                return;
            }

            var geometries = new List<GeometryBaseStory>();

            foreach (var window in windowInstanceList)
            {
                if (!WindowHelper.WindowDefinitions.ContainsKey(window.DefinitionId))
                    continue;

                var geometryBases = WindowHelper.GetWindowGeometry(window);

                foreach (var geometryBase in geometryBases)
                {
                    geometries.Add(new GeometryBaseStory() { Geometry = geometryBase, Story = StoryId(window.StoryId), Building = BuildingId(window.StoryId), LayerIndex = layerIndex });
                }
            }

            MoveAndWriteToLayer(rhinoDoc, geometries, xModifier, yModifier);
        }

        /// <summary>
        /// Draws balcony outlines, each on a sub-layer of balconies named and coloured by
        /// BalconyHelper.Describe from the balcony's space type and program. A missing key or list
        /// returns without logging, and only the Polyline items of each converted polygon are kept.
        /// </summary>
        private static void CreateBalconies(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, EvnoLio.Project project, double xModifier, double yModifier)
        {
            if (!variantData.TryGetValue("outputs/balconies", out VariantData balconyVariantData))
                return;

            var balconyList = balconyVariantData?.Value as List<Balcony>;
            if (balconyList == null)
                return;

            var balconiesLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::balconies", -1);
            if (balconiesLayerIndex == -1)
            {
                LogHelper.WriteError("CreateBalconies: Failed to find balconies layer");
                return;
            }

            var balconiesLayer = rhinoDoc.Layers.FindIndex(balconiesLayerIndex);
            var geometries = new List<GeometryBaseStory>();

            foreach (var balcony in balconyList)
            {
                if (balcony?.Polygon == null)
                    continue;

                var obj = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(balcony.Polygon, false);
                if (!(obj is List<object> convertedGeometries))
                    continue;

                BalconyHelper.Describe(project, balcony.SpaceTypeId, balcony.ProgramId, out var name, out var color);
                // Falls back to the balconies layer itself when the sub-layer could not be added;
                // a name containing '/' produces nested layers.
                var balconyLayerIndex = FindOrCreateSubLayer(rhinoDoc, balconiesLayer, name, color)?.Index ?? balconiesLayerIndex;

                foreach (var x in convertedGeometries.OfType<Polyline>())
                {
                    geometries.Add(new GeometryBaseStory()
                    {
                        Geometry = x.ToPolylineCurve(),
                        Story = StoryId(balcony.StoryId),
                        Building = BuildingId(balcony.StoryId),
                        LayerIndex = balconyLayerIndex
                    });
                }
            }

            MoveAndWriteToLayer(rhinoDoc, geometries, xModifier, yModifier);
        }

        /// <summary>
        /// Writes one text block per story into the top-left corner of its cell on layout::data,
        /// listing project, variant, building name and the story as a one-based count within its
        /// building.
        /// </summary>
        private static void CreateLayoutData(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, double xModifier, double yModifier, string projectName, string variantName, BoundingBox boundingBox)
        {
            if (!variantData.ContainsKey("outputs/stories"))
            {
                LogHelper.WriteError("CreateLayoutData: variantData does not contain 'outputs/stories' key");
                return;
            }

            if (!variantData.ContainsKey("outputs/buildings"))
            {
                LogHelper.WriteError("CreateLayoutData: variantData does not contain 'outputs/buildings' key");
                return;
            }

            var storyList = variantData["outputs/stories"].Value as List<EvnoLio.Story>;
            if (storyList == null)
            {
                LogHelper.WriteError("CreateLayoutData: stories list is null");
                return;
            }

            var buildingList = variantData["outputs/buildings"].Value as List<Building>;
            if (buildingList == null)
            {
                LogHelper.WriteError("CreateLayoutData: buildings list is null");
                return;
            }

            // Buildings keyed by Id, first wins on duplicates. Lookups use the parsed building
            // number turned back into a string, so a building is found only when its Id is exactly
            // that decimal text: an Id of "01" is never matched, since the number 1 becomes "1".
            var buildingDictionary = buildingList.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());

            var layerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::layout::data", -1);
            if (layerIndex == -1)
            {
                LogHelper.WriteError("CreateLayoutData: Failed to find layout data layer");
                return;
            }

            var attr = new ObjectAttributes { LayerIndex = layerIndex };

            // Top-left corner of the inflated box, the smallest X and largest Y over its corners;
            // the same point is used for every story and then shifted into each cell.
            var xMinOrg = double.MaxValue;
            var yMaxOrg = double.MinValue;
            foreach (var corner in boundingBox.GetCorners())
            {
                if (xMinOrg > corner.X)
                    xMinOrg = corner.X;
                if (yMaxOrg < corner.Y)
                    yMaxOrg = corner.Y;
            }
            var letterPosition = new double[] { xMinOrg, yMaxOrg, 0 };

            // First pass: highest story number per building, so the second pass can print the
            // total count.
            var highestStoryByBuilding = new Dictionary<string, int>();
            foreach (var story in storyList)
            {
                var strBuildingId = BuildingId(story.Id).ToString();
                var storyId = StoryId(story.Id);
                if (!highestStoryByBuilding.ContainsKey(strBuildingId))
                    highestStoryByBuilding.Add(strBuildingId, storyId);
                else
                {
                    if (highestStoryByBuilding[strBuildingId] < storyId)
                        highestStoryByBuilding[strBuildingId] = storyId;
                }
            }

            foreach (var story in storyList)
            {
                var strBuildingId = BuildingId(story.Id).ToString();
                if (!buildingDictionary.ContainsKey(strBuildingId))
                {
                    LogHelper.WriteError($"CreateLayoutData: Building {strBuildingId} not found in buildings dictionary");
                    continue;
                }

                // Numbers are shifted to one-based: stories 0, 1 and 2 of one building print as "1
                // of 3", "2 of 3" and "3 of 3".
                var dataString = $"Project:{projectName}{Environment.NewLine}Variant:{variantName}{Environment.NewLine}Building:{buildingDictionary[strBuildingId].Name}{Environment.NewLine}Story:{StoryId(story.Id) + 1} of {highestStoryByBuilding[strBuildingId] + 1}";
                var txtEnt = CreateTextEntity(dataString, BuildingDataTextHeight, story.Id, letterPosition, xModifier, yModifier);
                // Overrides the centred alignment that CreateTextEntity sets, so the text runs
                // right from the corner.
                txtEnt.TextHorizontalAlignment = TextHorizontalAlignment.Left;
                rhinoDoc.Objects.AddText(txtEnt, attr);
            }
        }

        /// <summary>
        /// Draws each space as a planar brep on a sub-layer of space types::space named and
        /// coloured after its space type, plus an upper-case label on space types::text. Spaces
        /// without a space type id or polygon, or whose brep fails, are skipped. A space type id
        /// not found in spaceTypes puts the brep on the space layer itself and uses the raw id as
        /// the label.
        /// </summary>
        private static void CreateSpaces(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, List<EvnoLio.SpaceType> spaceTypes, double xModifier, double yModifier)
        {
            if (!variantData.ContainsKey("outputs/spaces"))
            {
                LogHelper.WriteError("CreateSpaces: variantData does not contain 'outputs/spaces' key");
                return;
            }

            var spaceList = variantData["outputs/spaces"].Value as List<EvnoLio.Space>;
            if (spaceList == null)
            {
                LogHelper.WriteError("CreateSpaces: spaces list is null");
                return;
            }

            var textLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::space types::text", -1);
            if (textLayerIndex == -1)
            {
                LogHelper.WriteError("CreateSpaces: Failed to find space types text layer");
                return;
            }

            var spaceLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::space types::space", -1);
            if (spaceLayerIndex == -1)
            {
                LogHelper.WriteError("CreateSpaces: Failed to find space types space layer");
                return;
            }

            var spacesLayer = rhinoDoc.Layers.FindIndex(spaceLayerIndex);
            if (spacesLayer == null)
            {
                LogHelper.WriteError("CreateSpaces: Failed to find space types spaces layer object");
                return;
            }
            var textAttr = new ObjectAttributes { LayerIndex = textLayerIndex };

            foreach (var space in spaceList)
            {
                if (space.SpaceTypeId == null)
                    continue;

                // Linear search per space; the first matching Id wins.
                var spaceType = spaceTypes.Find(s => s.Id == space.SpaceTypeId);
                var spaceTypeName = space.SpaceTypeId;

                if (spaceType != null && spaceType.DisplayName != null)
                    spaceTypeName = spaceType.DisplayName;

                var polygon = space.Polygon;
                if (polygon == null || polygon.Polylines == null || polygon.Polylines.Count() == 0)
                {
                    LogHelper.WriteError($"CreateSpaces: Invalid polygon for space {space.Id}");
                    continue;
                }

                var spaceBrep = RhinoHelper.PolygonToPlanarBrepWithHoles(polygon);
                if (spaceBrep == null)
                {
                    LogHelper.WriteError($"CreateSpaces: Failed to create brep for space {space.Id}");
                    continue;
                }

                var building = BuildingId(space.Id);
                var storyId = StoryId(space.Id);

                if (polygon.Polylines[0].points.Count() == 0 || polygon.Polylines[0].points[0].Length < 3)
                {
                    LogHelper.WriteError($"CreateSpaces: Invalid polygon structure for space {space.Id}");
                    continue;
                }

                // Z of the first vertex of the first polyline; subtracting it in TranslateXY
                // brings a polygon lying at that height down to Z 0.
                var zToUse = polygon.Polylines[0].points[0][2];
                var translation = TranslateXY(building, storyId, xModifier, yModifier, zToUse);
                spaceBrep.Transform(translation);

                var layer = spaceLayerIndex;
                if (spaceType != null)
                {
                    var childLayer = FindOrCreateSubLayer(rhinoDoc, spacesLayer, spaceTypeName, spaceType.Color.FromZensavoColor());
                    if (childLayer != null)
                    {
                        layer = childLayer.Index;
                        // Falls back to the parent space layer when the returned layer's Index is
                        // -1.
                        if (layer == -1)
                            layer = spaceLayerIndex;
                    }
                }

                rhinoDoc.Objects.Add(spaceBrep, new ObjectAttributes() { LayerIndex = layer });

                // Labels are optional; a space without LabelPosition still gets its brep.
                if (space.SpaceTypeId != null && space.LabelPosition != null)
                {
                    var txtEnt = CreateTextEntity(spaceTypeName, SpaceTextHeight, space.Id, space.LabelPosition, xModifier, yModifier);
                    rhinoDoc.Objects.AddText(txtEnt, textAttr);
                }
            }
        }

        /// <summary>
        /// Builds a bold, centred, upper-case label moved into the cell of the building and story
        /// parsed from id. Only X and Y of the shifted point are used, so the label's Z stays where
        /// the new entity starts.
        /// </summary>
        private static TextEntity CreateTextEntity(string text, double textHeight, string id, double[] labelPosition, double xModifier, double yModifier)
        {
            var txtEnt = new TextEntity
            {
                PlainText = text.ToUpper(),
                TextHeight = textHeight,
                TextHorizontalAlignment = TextHorizontalAlignment.Center
            };
            txtEnt.SetBold(true);

            var building = BuildingId(id);
            var storyId = StoryId(id);

            var spaceLabelPosition = labelPosition.ConvertZensavoPointToRhinoPoint();

            spaceLabelPosition.Transform(TranslateXY(building, storyId, xModifier, yModifier, spaceLabelPosition.Z));

            txtEnt.Transform(Transform.Translation(spaceLabelPosition.X, spaceLabelPosition.Y, 0));
            return txtEnt;
        }

        /// <summary>
        /// Draws each unit that has a ProgramID as a planar brep on a sub-layer of programs::unit
        /// named after the program's display name, falling back to the id, and coloured with the
        /// program colour, plus an upper-case label on programs::text. A ProgramID missing from
        /// programs puts the brep on the unit layer itself and labels it with the raw id.
        /// </summary>
        private static void CreatePrograms(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, List<Program> programs, double xModifier, double yModifier)
        {
            if (programs == null)
            {
                LogHelper.WriteError("CreatePrograms: programs parameter is null");
                return;
            }

            if (variantData == null)
            {
                LogHelper.WriteError("CreatePrograms: variantData parameter is null");
                Logging.CaptureError("CreatePrograms: variantData parameter is null");
                return;
            }

            if (!variantData.ContainsKey("outputs/units"))
            {
                LogHelper.WriteError("CreatePrograms: variantData does not contain 'outputs/units' key");
                return;
            }

            var unitList = variantData["outputs/units"].Value as List<EvnoLio.Unit>;
            if (unitList == null)
            {
                LogHelper.WriteError("CreatePrograms: units list is null");
                return;
            }

            var textLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::programs::text", -1);
            if (textLayerIndex == -1)
            {
                LogHelper.WriteError("CreatePrograms: Failed to find programs text layer");
                return;
            }

            var unitLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::programs::unit", -1);
            if (unitLayerIndex == -1)
            {
                LogHelper.WriteError("CreatePrograms: Failed to find programs unit layer");
                return;
            }

            var unitLayer = rhinoDoc.Layers.FindIndex(unitLayerIndex);
            if (unitLayer == null)
            {
                LogHelper.WriteError("CreatePrograms: Failed to find program unit layer object");
                return;
            }
            var textAttr = new ObjectAttributes { LayerIndex = textLayerIndex };

            foreach (var unit in unitList)
            {
                if (unit.ProgramID == null)
                    continue;

                var program = programs.Find(p => p.Id == unit.ProgramID);
                
                if (unit.Polygon == null)
                {
                    LogHelper.WriteError($"CreatePrograms: unit.Polygon is null for unit {unit.Id}");
                    continue;
                }

                // Explicit cast to the Polygon type PolygonToPlanarBrepWithHoles takes; any other
                // runtime type throws here, which lands in Import's catch and stops the remaining
                // steps.
                var polygon = (EvnoLio.Geometry.Polygon)unit.Polygon;
                if (polygon.Polylines == null || polygon.Polylines.Count() == 0)
                {
                    LogHelper.WriteError($"CreatePrograms: Invalid polygon polylines for unit {unit.Id}");
                    continue;
                }

                var unitBrep = RhinoHelper.PolygonToPlanarBrepWithHoles(polygon);
                if (unitBrep == null)
                {
                    LogHelper.WriteError($"CreatePrograms: Failed to create brep for unit {unit.Id}");
                    continue;
                }

                var building = BuildingId(unit.Id);
                var storyId = StoryId(unit.Id);

                if (polygon.Polylines[0].points.Count() == 0 || polygon.Polylines[0].points[0].Length < 3)
                {
                    LogHelper.WriteError($"CreatePrograms: Invalid polygon structure for unit {unit.Id}");
                    continue;
                }

                // Same flattening as in CreateSpaces: the first vertex's Z is subtracted so the
                // brep lands at Z 0.
                var zToUse = polygon.Polylines[0].points[0][2];
                var translation = TranslateXY(building, storyId, xModifier, yModifier, zToUse);
                unitBrep.Transform(translation);

                var layer = unitLayerIndex;
                if (program != null)
                {
                    var childLayer = FindOrCreateSubLayer(rhinoDoc, unitLayer, program.DisplayName ?? unit.ProgramID ?? "Unknown", program.Color.FromZensavoColor());
                    if (childLayer != null)
                    {
                        layer = childLayer.Index;
                        if (layer == -1)
                            layer = unitLayerIndex;
                    }
                }

                rhinoDoc.Objects.Add(unitBrep, new ObjectAttributes() { LayerIndex = layer });

                if (unit.LabelPosition != null)
                {
                    var programName = unit.ProgramID;
                    
                    if (program != null)
                        programName = program.DisplayName ?? unit.ProgramID ?? "Unknown";

                    var txtEnt = CreateTextEntity(programName, ProgramTextHeight, unit.Id, unit.LabelPosition, xModifier, yModifier);
                    rhinoDoc.Objects.AddText(txtEnt, textAttr);
                }
            }
        }

        #region Wall Creation
        /// <summary>
        /// Collects wall outlines and story outer-wall outlines, measures them, derives the cell
        /// step sizes and only then moves and adds them. Each wall is placed by StoryId, or by
        /// UnitId when StoryId is null, and goes on walls::story when its Scope is "story" and
        /// walls::unit otherwise. Any missing key, list or layer returns (0, 0, BoundingBox.Empty)
        /// before anything is added, which Import treats as a failed import.
        /// </summary>
        private static (double xModifier, double yModifier, BoundingBox boundingBox) CreateWalls(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData)
        {
            // Start inverted so the first point seen sets both the minimum and the maximum.
            double xMax = double.MinValue, yMax = double.MinValue, xMin = double.MaxValue, yMin = double.MaxValue;
            var geometries = new List<GeometryBaseStory>();

            if (!variantData.ContainsKey("outputs/walls"))
            {
                LogHelper.WriteError("CreateWalls: variantData does not contain 'outputs/walls' key");
                return (0, 0, BoundingBox.Empty);
            }

            var wallList = variantData["outputs/walls"].Value as List<Wall>;
            if (wallList == null)
            {
                LogHelper.WriteError("CreateWalls: walls list is null");
                return (0, 0, BoundingBox.Empty);
            }

            var storyLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::walls::story", -1);
            if (storyLayerIndex == -1)
            {
                LogHelper.WriteError("CreateWalls: Failed to find walls story layer");
                return (0, 0, BoundingBox.Empty);
            }

            var unitLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::walls::unit", -1);
            if (unitLayerIndex == -1)
            {
                LogHelper.WriteError("CreateWalls: Failed to find walls unit layer");
                return (0, 0, BoundingBox.Empty);
            }

            foreach (var wall in wallList)
            {
                var id = wall.StoryId;
                if (wall.StoryId == null)
                    id = wall.UnitId;

                var obj = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(wall.MultiPolygon, false);

                // Only a List<object> result is used, and only its Polyline items; other geometry
                // in a wall multipolygon is dropped.
                if (!(obj is List<object> convertedGeometries))
                    continue;

                foreach (var x in convertedGeometries)
                {
                    if (!(x is Polyline polyline))
                        continue;

                    // First, add to list to be moved
                    CheckPolylineBounds(polyline, ref xMax, ref yMax, ref xMin, ref yMin);
                    geometries.Add(new GeometryBaseStory() { Geometry = new PolylineCurve(polyline), Story = StoryId(id), Building = BuildingId(id), LayerIndex = (wall.Scope == "story" ? storyLayerIndex : unitLayerIndex) });
                }
            }


            int outerWallLayerIndex = rhinoDoc.Layers.FindByFullPath($"{ImportLayerName}::walls::outer", -1);
            if (outerWallLayerIndex == -1)
            {
                LogHelper.WriteError("CreateWalls: Failed to find walls outer layer");
                return (0, 0, BoundingBox.Empty);
            }

            if (!variantData.ContainsKey("outputs/stories"))
            {
                LogHelper.WriteError("CreateWalls: variantData does not contain 'outputs/stories' key");
                return (0, 0, BoundingBox.Empty);
            }

            var storyList = variantData["outputs/stories"].Value as List<EvnoLio.Story>;
            if (storyList == null)
            {
                LogHelper.WriteError("CreateWalls: stories list is null");
                return (0, 0, BoundingBox.Empty);
            }

            foreach (var story in storyList)
            {
                var obj = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(story.OuterWallsPolygon, false);
                    
                if (!(obj is List<object> convertedGeometries))
                    continue;

                foreach (var x in convertedGeometries)
                {
                    if (!(x is Polyline polyline))
                        continue;

                    // First, add to list to be moved
                    CheckPolylineBounds(polyline, ref xMax, ref yMax, ref xMin, ref yMin);
                    geometries.Add(new GeometryBaseStory() { Geometry = new PolylineCurve(polyline), Story = StoryId(story.Id), Building = BuildingId(story.Id), LayerIndex = outerWallLayerIndex });
                }
            }

            // The box spans the raw coordinates of every building and story together, so one cell
            // size fits the largest extent; Inflate then pads it by BoundingBoxInflate on each
            // side.
            var boundingBox = new BoundingBox(xMin, yMin, 0, xMax, yMax, 0);
            boundingBox.Inflate(BoundingBoxInflate);

            xMax = boundingBox.Max.X;
            yMax = boundingBox.Max.Y;
            xMin = boundingBox.Min.X;
            yMin = boundingBox.Min.Y;

            // Add Margins to move between buildings
            var xModifier = xMax - xMin;
            // Column step is padded width plus margin. Example with padding and margin each 5000
            // units: walls from X 0 to 20000 inflate to -5000..25000, width 30000, plus 5000 gives
            // 35000, so building 2 starts 70000 to the right of building 0.
            if (xModifier > 0)
                xModifier = xModifier + XMargin;
            else
                xModifier = xModifier - XMargin;

            // Same for Y, so story n sits n row steps above story 0.
            var yModifier = yMax - yMin;
            if (yModifier > 0)
                yModifier = yModifier + YMargin;
            else
                yModifier = yModifier - YMargin;


            // Moving happens only after all outlines were measured, since the step sizes depend on
            // the full extent.
            MoveAndWriteToLayer(rhinoDoc, geometries, xModifier, yModifier);

            return (xModifier, yModifier, boundingBox);
        }


        /// <summary>
        /// Widens the running bounds by every vertex of the polyline.
        /// </summary>
        private static void CheckPolylineBounds(Polyline polyline, ref double xMax, ref double yMax, ref double xMin, ref double yMin)
        {
            foreach (var point in polyline)
            {
                CheckXYBounds(point, ref xMax, ref yMax, ref xMin, ref yMin);
            }
        }

        /// <summary>
        /// Parses the story number from the second dash-separated part of an id, keeping only its
        /// digits: "2-s3-x" gives "s3", then "3", so 3. Returns 0 and logs for a null or empty id,
        /// an id without a dash, a second part without digits, or digits beyond int range. Since 0
        /// is also a real story, such items land in row 0.
        /// </summary>
        private static int StoryId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                LogHelper.WriteError("StoryId: id is null or empty");
                return 0;
            }

            var idSub = id.Split('-');

            if (idSub.Length < 2)
            {
                LogHelper.WriteError($"StoryId: unexpected id format: {id}");
                return 0;
            }

            var storyIdSub = new string(idSub[1].Where(c => char.IsDigit(c)).ToArray());
            if (string.IsNullOrEmpty(storyIdSub))
            {
                LogHelper.WriteError($"StoryId: no digits found in: {id}");
                return 0;
            }

            if (!int.TryParse(storyIdSub, out var storyId))
            {
                LogHelper.WriteError($"StoryId: failed to parse: {storyIdSub}");
                return 0;
            }

            return storyId;
        }

        /// <summary>
        /// Parses everything before the first dash as the building number: "2-s3-x" gives 2. A
        /// first part that is not a plain integer, such as "B2", logs and gives 0, placing the item
        /// in column 0; an id without dashes is parsed whole.
        /// </summary>
        private static int BuildingId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                LogHelper.WriteError("BuildingId: id is null or empty");
                return 0;
            }

            var idSub = id.Split('-');

            if (idSub.Length < 1)
            {
                LogHelper.WriteError($"BuildingId: unexpected id format: {id}");
                return 0;
            }

            if (!int.TryParse(idSub[0], out var buildingId))
            {
                LogHelper.WriteError($"BuildingId: failed to parse: {idSub[0]}");
                return 0;
            }

            return buildingId;
        }

        /// <summary>
        /// Column shift x per building and row shift y per story; the negated z flattens an item
        /// lying at height z onto Z 0. Example: building 1, story 2 with steps 35000 and 28000 and
        /// z 3000 moves by (35000, 56000, -3000).
        /// </summary>
        private static Transform TranslateXY(int building, int story, double x, double y, double z)
        {
            return Transform.Translation(x * building, y * story, -z);
        }


        /// <summary>
        /// Adds every collected item to the document in its cell. Plain geometry is transformed in
        /// place, so the same GeometryBase must not be queued twice; its Z comes from the start
        /// point of a PolylineCurve or NurbsCurve, and for other types z stays 0, so they keep
        /// their height. Blocks get the cell offset composed after their own transform, with no Z
        /// change. Items with neither Geometry nor an index are skipped.
        /// </summary>
        private static void MoveAndWriteToLayer(RhinoDoc rhinoDoc, List<GeometryBaseStory> geometries, double xModifier, double yModifier)
        {
            foreach (var geoInst in geometries)
            {
                if (geoInst.Geometry != null)
                {
                    var z = 0.0;
                    if (geoInst.Geometry is PolylineCurve polylineCurve)
                    {
                        z = polylineCurve.PointAtStart.Z;
                    }
                    else if (geoInst.Geometry is NurbsCurve nurbsCurve)
                    {
                        z = nurbsCurve.PointAtStart.Z;
                    }

                    var translation = TranslateXY(geoInst.Building, geoInst.Story, xModifier, yModifier, z);
                    geoInst.Geometry.Transform(translation);
                    rhinoDoc.Objects.Add(geoInst.Geometry, new ObjectAttributes { LayerIndex = geoInst.LayerIndex });
                }
                else if (geoInst.InstanceDefinitionIndex != null)
                {
                    var translation = TranslateXY(geoInst.Building, geoInst.Story, xModifier, yModifier, 0);
                    rhinoDoc.Objects.AddInstanceObject((int)geoInst.InstanceDefinitionIndex, translation * geoInst.InstanceDefinitionTransform, new ObjectAttributes { LayerIndex = geoInst.LayerIndex });
                }
            }
        }

        /// <summary>
        /// Four separate checks rather than else-if, so one point can set a maximum and a minimum
        /// at once, as the first point does while the bounds are still inverted.
        /// </summary>
        private static void CheckXYBounds(Point3d point, ref double xMax, ref double yMax, ref double xMin, ref double yMin)
        {
            if (point.X > xMax)
                xMax = point.X;
            if (point.Y > yMax)
                yMax = point.Y;
            if (point.X < xMin)
                xMin = point.X;
            if (point.Y < yMin)
                yMin = point.Y;
        }
        #endregion

        #region Layer Creation
        /// <summary>
        /// Finds or creates the import parent layer, then each LAYERS entry beneath it; layers
        /// already at those paths are reused with their current colour.
        /// </summary>
        private static void CreateLayers(RhinoDoc rhinoDoc)
        {
            Layer parentLayer = FindOrCreateImportLayer(rhinoDoc);

            foreach (string name in LAYERS)
            {
                var color = defaultColor;
                if (name == "walls" || name == "doors" || name == "objects")
                    color = buildingInteriorColor;
                FindOrCreateSubLayer(rhinoDoc, parentLayer, name, color);
            }
        }
        #endregion

        #region Fetching Data
        /// <summary>
        /// Fetches every manifest entry whose Path is listed in DATA_PATHS concurrently and keys
        /// the results by Path; entries with other paths are ignored, and a later duplicate Path
        /// overwrites an earlier one. If any fetch throws, Task.WhenAll rethrows and the import
        /// stops before its undo record starts.
        /// </summary>
        private static async Task<Dictionary<string, VariantData>> DownloadVariantData(List<VariantDataInfo> variantDataInfos, Action<int> onProgress)
        {
            var sw = Stopwatch.StartNew();
            // Written from several continuations at once, hence the concurrent dictionary and the
            // Interlocked counter.
            var variantDatas = new ConcurrentDictionary<string, VariantData>();
            var inputVariantDataInfos = variantDataInfos.Where(variantDataInfo => DATA_PATHS.Contains(variantDataInfo.Path)).ToList();

            var totalCount = DATA_PATHS.Length;
            var fetchedCount = 0;

            await Task.WhenAll(inputVariantDataInfos.Select(
                async variantDataInfo =>
                {
                    // ConfigureAwait(false) lets the continuation run on any thread, so onProgress
                    // may be called off the calling thread and from several threads at once.
                    var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url, RhinoHelper.PluginConfig).ConfigureAwait(false);
                    variantDatas[variantDataInfo.Path] = variantData;

                    var currentCount = System.Threading.Interlocked.Increment(ref fetchedCount);
                    // Percent of DATA_PATHS fetched so far, e.g. 4 of 9 gives
                    // Convert.ToInt32(44.4) = 44.
                    onProgress(Convert.ToInt32((1.0 * currentCount / totalCount) * 100));
                })).ConfigureAwait(false);

            sw.Stop();

            LogHelper.Debug($"Import2d data downloaded in {sw.ElapsedMilliseconds}ms", "[Zensavo] ");

            // Copied into a plain dictionary once all fetches are done.
            return new Dictionary<string, VariantData>(variantDatas);
        }

        /// <summary>
        /// Finds the parent layer by name or adds it in black; Layers.Add returns the new index,
        /// which is then used to get the Layer object.
        /// </summary>
        private static Layer FindOrCreateImportLayer(RhinoDoc rhinoDoc)
        {
            Layer parentLayer = rhinoDoc.Layers.FindName(ImportLayerName);
            if (parentLayer == null)
            {
                int index = rhinoDoc.Layers.Add(ImportLayerName, System.Drawing.Color.Black);
                parentLayer = rhinoDoc.Layers[index];
            }
            return parentLayer;
        }

        /// <summary>
        /// Returns the layer at the parent path plus layerName, creating it and any missing
        /// intermediate layers. A '/' becomes '::', so "space types/text" resolves to the parent
        /// path plus "::space types::text"; if that is missing, the call recurses for "space types"
        /// and then adds "text" beneath whatever that returned. Intermediate layers get the same
        /// colour, lock and visibility. An existing layer is returned unchanged, without applying
        /// color. Returns null when Layers.Add rejects the layer, and callers fall back to the
        /// parent layer.
        /// </summary>
        private static Layer FindOrCreateSubLayer(RhinoDoc rhinoDoc, Layer parentLayer, string layerName, Color color, bool locked = false, bool visible = true)
        {
            layerName = layerName.Replace("/", "::");
            var fullPath = parentLayer.FullPath + "::" + layerName;
            var index = rhinoDoc.Layers.FindByFullPath(fullPath, -1);
            if (index != -1)
                return rhinoDoc.Layers.FindIndex(index);

            if (layerName.Contains("::"))
            {
                // Splits at the last '::', so deeper names recurse one level at a time.
                parentLayer = FindOrCreateSubLayer(rhinoDoc, parentLayer, layerName.Substring(0, layerName.LastIndexOf("::")), color, locked, visible);
                layerName = layerName.Substring(layerName.LastIndexOf("::") + 2);
            }

            Layer layer = new Layer
            {
                Name = layerName,
                Color = color,
                ParentLayerId = parentLayer.Id,
                IsVisible = visible,
                IsLocked = locked
            };

            index = rhinoDoc.Layers.Add(layer);
            if (index < 0)
            {
                LogHelper.Info("Failed adding layer " + layerName);
                return null;
            }

            // Fetched again by index so the returned Layer carries the index the document
            // assigned.
            layer = rhinoDoc.Layers.FindIndex(index);
            return layer;
        }
        #endregion
    }
}
