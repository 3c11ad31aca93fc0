/*
 * Imports a variant's floor, wall and balcony outputs into a Rhino document as geometry on layers.
 * Import fetches the variant's manifest and then downloads the three output data paths
 * concurrently through DownloadVariantData. Inside one undo record, it builds a timestamped import
 * layer with "floors", "walls" and "balconies" sublayers. It then adds each mesh on its matching
 * layer, converted to a brep where possible. ImportLayerName is static state set at the start of
 * Import and read by FindOrCreateImportLayer, so every Create step must run after it is set.
 * Progress is reported as whole percentages through onProgress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EvnoLio;
using Api = EvnoLio;
using EvnoLio.Geometry;
using Rhino;
using Rhino.Geometry;

namespace Zensavo
{
    public static class Import3d
    {
        /// <summary>
        /// Only manifest entries with exactly these paths are downloaded, and the Create methods
        /// look data up by the same strings. CreateFloors and CreateWalls use the indexer, so a
        /// missing floors or walls entry throws inside Import's try block.
        /// </summary>
        public static readonly string[] DATA_PATHS = new string[] { "outputs/floors", "outputs/walls", "outputs/balconies" };
        /// <summary>
        /// Sublayer names that CreateLayers makes under the import layer. "walls" gets wallColor
        /// and the others get floorColor.
        /// </summary>
        public static readonly string[] LAYERS = new string[] { "floors", "walls", "balconies" };

        private static readonly System.Drawing.Color floorColor = System.Drawing.Color.Black;
        private static readonly System.Drawing.Color wallColor = System.Drawing.Color.Black;
        public static readonly string ImportLayerNamePrefix = "Zensavo 3d Import ";

        /// <summary>
        /// Set once per Import to the prefix plus a timestamp to the minute. Two imports in the
        /// same minute resolve to the same layer, so the second adds its objects to the first one's
        /// layer tree.
        /// </summary>
        public static string ImportLayerName { get; set; }

        /// <summary>
        /// Manifest and download failures propagate out of Import before the undo record is opened.
        /// Failures during the Create steps are caught, logged and shown, and cleanup still runs.
        /// </summary>
        public static async Task Import(Action<int> onProgress, RhinoDoc rhinoDoc, Api.Project project, Variant variant)
        {
            var sw = Stopwatch.StartNew();
            ImportLayerName = ImportLayerNamePrefix + DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            LogHelper.Debug($"Import3d starting");
            var variantDataInfo = await SyncHelper.FetchManifestData(variant.Id, RhinoHelper.PluginConfig);
            var totalCount = DATA_PATHS.Length;
            // Reports a first step before any download: 1.0 / 3 * 100 = 33.33, which rounds to 33.
            onProgress(Convert.ToInt32(1.0 / totalCount * 100));
            var variantData = await DownloadVariantData(variantDataInfo, onProgress);
            // Begun once the downloads are done, so a failed download leaves no open record and
            // edits made meanwhile stay out of it.
            var undoRecord = rhinoDoc.BeginUndoRecord("Import3d");
            // Stays true for every Create step and is cleared below on both success and caught
            // failure, since the catch does not rethrow.
            ZensavoPanelState.Current.IsWritingToRhino = true;
            try
            {
                CreateLayers(rhinoDoc);
                CreateFloors(rhinoDoc, variantData);
                CreateWalls(rhinoDoc, variantData);
                CreateBalconies(rhinoDoc, variantData, project);
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining Create steps and is shown, but the undo
                // record is still closed and the view redrawn.
                Logging.CaptureException(ex);
                UIThreadHelper.ShowError(ex.Message, "Import 3D failed");
            }
            ZensavoPanelState.Current.IsWritingToRhino = false;
            // Closes the record begun above, so all objects added by the Create steps form one
            // undo step.
            rhinoDoc.EndUndoRecord(undoRecord);
            sw.Stop();
            LogHelper.Debug($"Import3d finished in {sw.ElapsedMilliseconds}ms");
            rhinoDoc.Views.Redraw();
        }

        /// <summary>
        /// Walls with a StoryId go to "walls::stories". Otherwise walls with a UnitId go to
        /// "walls::units", and walls with neither stay on "walls". When both ids are set, StoryId
        /// wins.
        /// </summary>
        private static void CreateWalls(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData)
        {
            var walls = variantData["outputs/walls"].Value as List<Wall>;
            var importLayer = FindOrCreateImportLayer(rhinoDoc);
            var topLayer = FindOrCreateSubLayer(rhinoDoc, importLayer, "walls", wallColor);
            var unitsLayer = FindOrCreateSubLayer(rhinoDoc, topLayer, "units", wallColor);
            var storiesLayer = FindOrCreateSubLayer(rhinoDoc, topLayer, "stories", wallColor);
            var sb = new System.Text.StringBuilder();
            foreach (var wall in walls)
            {
                var atts = new Rhino.DocObjects.ObjectAttributes {  LayerIndex = topLayer.Index};
                if (wall.StoryId != null)
                {
                    sb.AppendLine("StoryId:" + wall.StoryId);
                    atts.LayerIndex = storiesLayer.Index;
                }
                else if (wall.UnitId != null)
                {
                    sb.AppendLine("UnitId:" + wall.UnitId);
                    atts.LayerIndex = unitsLayer.Index;
                }
                else
                {
                    sb.AppendLine($"Unknown wall?");
                }

                var brep = ZensavoMeshToRhinoBrep(wall.Mesh as Api.Geometry.Mesh, rhinoDoc.ModelAbsoluteTolerance);
                // A mesh that does not convert to Rhino geometry is skipped and nothing is added
                // for that wall.
                if (brep == null) continue;
                rhinoDoc.Objects.Add(brep, atts);
            }
        }

        /// <summary>
        /// Puts every converted floor mesh on the single "floors" sublayer.
        /// </summary>
        private static void CreateFloors(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData)
        {
            var floors = variantData["outputs/floors"].Value as List<Floor>;
            var importLayer = FindOrCreateImportLayer(rhinoDoc);
            var parentLayer = FindOrCreateSubLayer(rhinoDoc, importLayer, "floors", floorColor);
            foreach (var floor in floors)
            {
                var brep = ZensavoMeshToRhinoBrep(floor.Mesh, rhinoDoc.ModelAbsoluteTolerance);
                if (brep == null) continue;
                rhinoDoc.Objects.Add(brep, new Rhino.DocObjects.ObjectAttributes
                {
                    LayerIndex = parentLayer.Index
                });
            }
        }

        private static void CreateBalconies(RhinoDoc rhinoDoc, Dictionary<string, VariantData> variantData, Api.Project project)
        {
            // Unlike floors and walls, a missing balconies entry or a value that is not a
            // List<Balcony> ends the method quietly.
            if (!variantData.TryGetValue("outputs/balconies", out var vd)) return;
            var balconies = vd?.Value as List<Balcony>;
            if (balconies == null) return;

            var importLayer = FindOrCreateImportLayer(rhinoDoc);
            var parentLayer = FindOrCreateSubLayer(rhinoDoc, importLayer, "balconies", floorColor);
            foreach (var balcony in balconies)
            {
                if (balcony?.Meshes == null || balcony.Meshes.Count == 0) continue;
                // Describe supplies a category name and colour from the project. Each category
                // gets its own sublayer under "balconies", and a "/" in the name produces nested
                // layers.
                BalconyHelper.Describe(project, balcony.SpaceTypeId, balcony.ProgramId, out var categoryName, out var categoryColor);
                // If the category layer cannot be added, FindOrCreateSubLayer returns null and the
                // balcony goes on "balconies" itself.
                var categoryLayer = FindOrCreateSubLayer(rhinoDoc, parentLayer, categoryName, categoryColor) ?? parentLayer;
                foreach (var geometry in balcony.Meshes)
                {
                    var cleanGeom = ZensavoMeshToRhinoBrep(geometry as Api.Geometry.Mesh, rhinoDoc.ModelAbsoluteTolerance);
                    if (cleanGeom == null) continue;
                    rhinoDoc.Objects.Add(cleanGeom, new Rhino.DocObjects.ObjectAttributes
                    {
                        LayerIndex = categoryLayer.Index
                    });
                }
            }
        }

        /// <summary>
        /// Returns a brep when one can be built from the converted mesh. It falls back to the Rhino
        /// mesh when brep creation fails or gives an invalid brep, and returns null with a debug
        /// log when the conversion does not yield a mesh.
        /// </summary>
        private static Rhino.Geometry.GeometryBase ZensavoMeshToRhinoBrep(Api.Geometry.Mesh mesh, double modelAbsoluteTolerance)
        {
            var geom = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(mesh);
            if (geom is Rhino.Geometry.Mesh rhinoMesh)
            {
                var brep = Brep.CreateFromMesh(rhinoMesh, true);
                if (brep != null && brep.IsValid)
                {
                    // Merging coplanar faces can leave the brep invalid. In that case a fresh,
                    // unmerged brep is rebuilt from the same mesh.
                    brep.MergeCoplanarFaces(modelAbsoluteTolerance);
                    if (brep.IsValid)
                        return brep;
                    else
                        return Brep.CreateFromMesh(rhinoMesh, true);
                }

                return rhinoMesh;
            }

            LogHelper.Debug($"Import3d: Expected mesh not found");
            return null;
        }

        /// <summary>
        /// Creates all three sublayers up front, so they exist even when a data path has no objects
        /// or is missing.
        /// </summary>
        private static void CreateLayers(RhinoDoc rhinoDoc)
        {
            var importLayer = FindOrCreateImportLayer(rhinoDoc);
            foreach (var layerName in LAYERS)
            {
                var color = floorColor;
                if (layerName == "walls")  color = wallColor;
                FindOrCreateSubLayer(rhinoDoc, importLayer, layerName, color);
            }
        }

        /// <summary>
        /// Only paths in DATA_PATHS are fetched, all at once. Each completion stores its result and
        /// reports progress as completed count over DATA_PATHS.Length: 1/3 gives 33, 2/3 gives 67
        /// and 3/3 gives 100. If the manifest lacks a path, progress stops below 100.
        /// </summary>
        private static async Task<Dictionary<string, VariantData>> DownloadVariantData(List<VariantDataInfo> variantDataInfos, Action<int> onProgress)
        {
            var sw = Stopwatch.StartNew();
            // Parallelize the tasks
            // Create a concurrent dictionary to store the results
            var variantDatas = new ConcurrentDictionary<string, VariantData>();
            // Get the variant data info for each path in DATA_PATHS
            var inputVariantDataInfos = variantDataInfos.Where(variantDataInfo => DATA_PATHS.Contains(variantDataInfo.Path)).ToList();
            var totalCount = DATA_PATHS.Length;
            var fetchedCount = 0;
            // If any fetch throws, WhenAll rethrows and Import stops before touching the document.
            await Task.WhenAll(inputVariantDataInfos.Select(async variantDataInfo =>
            {
                var variantData = await SyncHelper.FetchVariantDataFromUrl(variantDataInfo.Url, RhinoHelper.PluginConfig);
                // Store the result in the concurrent dictionary
                variantDatas[variantDataInfo.Path] = variantData;
                // The downloads can finish on different threads, so the shared counter is
                // incremented atomically to give each completion its own count.
                var currentCount = System.Threading.Interlocked.Increment(ref fetchedCount);
                onProgress(Convert.ToInt32((1.0 * currentCount / totalCount) * 100));
            }));
            sw.Stop();
            LogHelper.Debug($"Import3d data downloaded in {sw.ElapsedMilliseconds}ms");
            // Copies the results into a plain dictionary keyed by data path. Duplicate manifest
            // entries for one path leave whichever finished last.
            return new Dictionary<string, VariantData>(variantDatas);
        }

        /// <summary>
        /// Looks the import layer up by name and adds it as a black top-level layer if absent.
        /// Every Create method calls this, so they all share one root.
        /// </summary>
        private static Rhino.DocObjects.Layer FindOrCreateImportLayer(RhinoDoc rhinoDoc)
        {
            var importLayer = rhinoDoc.Layers.FindName(ImportLayerName);
            if (importLayer == null)
            {
                int importLayerIndex = rhinoDoc.Layers.Add(ImportLayerName, System.Drawing.Color.Black);
                importLayer = rhinoDoc.Layers[importLayerIndex];
            }
            return importLayer;
        }

        /// <summary>
        /// Turns "/" into Rhino's "::" separator, returns the existing layer at parent path plus
        /// name, and otherwise creates it. Intermediate levels are created by recursion. For
        /// example, name "A/B" under "Imp::balconies" becomes "A::B". If "Imp::balconies::A" is
        /// missing, the recursive call makes "A", and then "B" is added under it.
        /// </summary>
        private static Rhino.DocObjects.Layer FindOrCreateSubLayer(RhinoDoc rhinoDoc, Rhino.DocObjects.Layer parentLayer, string layerName, System.Drawing.Color color)
        {
            layerName = layerName.Replace("/", "::");
            //Then see if the sub layer exists. Important to give it the right parent, otherwise we may end up with the correct name, but the wrong parent
            var fullName = parentLayer.FullPath + "::" + layerName;
            var layerIndex = rhinoDoc.Layers.FindByFullPath(fullName, -1);
            if (layerIndex != -1)
            {
                return rhinoDoc.Layers.FindIndex(layerIndex);
            }

            //Otherwise create it
            Rhino.DocObjects.Layer subLayer;

            if (layerName.Contains("::"))
            {
                // The parent path is everything before the last "::", so the new layer only ever
                // gets the final segment as its name.
                var fullParentPath = parentLayer.FullPath + "::" + layerName.Substring(0, layerName.LastIndexOf("::"));
                var parentIndex = rhinoDoc.Layers.FindByFullPath(fullParentPath, -1);
                if (parentIndex < 0)
                {
                    parentLayer = FindOrCreateSubLayer(rhinoDoc, parentLayer, layerName.Substring(0, layerName.LastIndexOf("::")), color);
                    layerName = layerName.Substring(layerName.LastIndexOf("::") + 2);
                }
                else
                {
                    parentLayer = rhinoDoc.Layers.FindIndex(parentIndex);
                    layerName = layerName.Substring(layerName.LastIndexOf("::") + 2);
                }
            }

            subLayer = new Rhino.DocObjects.Layer { Name = layerName, Color = color, ParentLayerId = parentLayer.Id };
            int subLayerIndex = rhinoDoc.Layers.Add(subLayer);
            // A negative index means the table did not add the layer. The null returned here is
            // replaced by the parent only in CreateBalconies; the other callers use the result
            // directly.
            if (subLayerIndex < 0)
            {
                LogHelper.Info("Failed adding layer " + layerName);
                return null;
            }
            // Returns the document's layer at the new index, because callers read its Index and
            // FullPath.
            subLayer = rhinoDoc.Layers.FindIndex(subLayerIndex);
            return subLayer;
        }
    }
}
