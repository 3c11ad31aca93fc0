using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EvnoLio;
using Api = EvnoLio;
using EvnoLio.Geometry;
using GeometryBase = EvnoLio.Geometry.GeometryBase;
using Layer = Rhino.DocObjects.Layer;
using Mesh = EvnoLio.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;
using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;
using Zensavo.Services;

namespace Zensavo
{
    public static class LayerHelper
    {
        public static readonly Color defaultOutputLayerColor = Color.FromArgb(0x3f, 0x5a, 0xf8);
        public static readonly Color wallSegmentColor = Color.FromArgb(0x3f, 0x5a, 0xf8);
        // layer paths
        public static readonly string zensavoLayerName = "Zensavo";
        public static readonly string buildingMassFullPath = zensavoLayerName + "::building mass";
        public static readonly string interiorBlockFullPath = zensavoLayerName + "::building interior block";
        public static readonly string customGeometryFullPath = zensavoLayerName + "::custom geometry";
        public const string interiorBlockLayerName = "building interior block";
        public static readonly string storyWallsUploadLayerName = "story walls upload";
        public static readonly string storyWallsUploadFullPath = zensavoLayerName + "::" + storyWallsUploadLayerName;
        public static readonly string windowsUploadLayerName = "windows upload";
        public static readonly string windowsUploadFullPath = zensavoLayerName + "::" + windowsUploadLayerName;
        public static readonly string windowsDisplayLayerName = "windows";
        public static readonly string windowsDisplayFullPath = interiorBlockFullPath + "::" + windowsDisplayLayerName;
        public static readonly Color windowsDisplayColor = Color.FromArgb(0x00, 0xaa, 0xcc);
        public static readonly string balconiesDisplayLayerName = "balconies";
        public static readonly string balconiesDisplayFullPath = interiorBlockFullPath + "::" + balconiesDisplayLayerName;
        public static readonly Color balconiesDisplayColor = Color.FromArgb(0xcc, 0x88, 0x00);
        public static readonly string gridLinesGeometryGroupName = "grid_lines";
        public static readonly string gridLinesLayerName = "grid lines";
        public static readonly string gridLinesFullPath = customGeometryFullPath + "::" + gridLinesGeometryGroupName;
        public static readonly string gridLinesRedirectedPath = buildingMassFullPath + "::" + gridLinesLayerName;
        public static readonly string centerlineGeometryGroupName = "centerline";
        public static readonly string centerlineLayerName = "centerline";
        public static readonly string centerlineFullPath = customGeometryFullPath + "::" + centerlineLayerName;
        public static readonly string centerlineRedirectedPath = buildingMassFullPath + "::" + centerlineLayerName;
        public static readonly Color centerlineColor = Color.FromArgb(0x30, 0x30, 0x30);
        public static readonly string siteBoundaryLayerName = "site boundary";
        public static readonly string siteBoundaryFullPath = zensavoLayerName + "::" + siteBoundaryLayerName;
        public static readonly Color siteBoundaryColor = Color.Red;
        public static readonly string webMassLayerName = "editable in web";
        public static readonly string webMassFullPath = buildingMassFullPath + "::" + webMassLayerName;
        public static readonly string wallSegmentsLayerName = "wall segments";
        public static readonly string wallSegmentsFullPath = interiorBlockFullPath + "::" + wallSegmentsLayerName;

        public const string programsLayerName = "programs";
        public const string structureLayerName = "structure";
        public const string dataLayerName = "data";

        public static readonly string programsFullPath = interiorBlockFullPath + "::" + programsLayerName;
        public static readonly string structureFullPath = interiorBlockFullPath + "::" + structureLayerName;
        public static readonly string dataFullPath = interiorBlockFullPath + "::" + dataLayerName;

        public static readonly string[] outputLayers =
        {
            buildingMassFullPath + "::" + "data",
            interiorBlockFullPath,
            programsFullPath,
            structureFullPath,
            dataFullPath,
            wallSegmentsFullPath,
            windowsDisplayFullPath,
            balconiesDisplayFullPath,
            storyWallsUploadFullPath,
            windowsUploadFullPath
        };

        public static readonly string[] startingLayers =
        {
            zensavoLayerName,
            buildingMassFullPath,
            centerlineRedirectedPath,
            gridLinesRedirectedPath,
            interiorBlockFullPath,
            programsFullPath,
            structureFullPath,
            wallSegmentsFullPath,
            dataFullPath,
            customGeometryFullPath,
            siteBoundaryFullPath,
        };

        // keys
        public const string webMassSourceIdKey = "sourceId";

        public const string zensavoObjectsLayer = "Zensavo_object";

        public static readonly string[] zensavoObjectsLayerNames =
        {
            "object_2d",
            "bounds_outer",
            "bounds_inner"
        };

        private static Dictionary<string, string> _layer_data_path_mapping = null;

        public static Dictionary<string, string> LAYER_DATA_PATH_MAPPING
        {
            get
            {
                // The mapping is built once and inverts the pipeline's data-to-layer map. If two
                // data paths map to the same layer, Add throws.
                if (_layer_data_path_mapping == null)
                {
                    _layer_data_path_mapping = new Dictionary<string, string>();
                    foreach (var dataPath in Api.Pipeline.DATA_LAYER_PATH_MAPPING.Keys)
                    {
                        _layer_data_path_mapping.Add(Api.Pipeline.DATA_LAYER_PATH_MAPPING[dataPath], dataPath);
                    }
                }
                return _layer_data_path_mapping;
            }
        }

        public static void SetupLayerSettings(RhinoLayerSettings settings)
        { 
            // clear the visible status 
            settings.ClearVisibility();
            settings.AddVisibility(zensavoLayerName, true);

            foreach (string layer in startingLayers)
            {
                settings.AddExpanded(layer, false);
                // Structure and wall segments start hidden, and every other starting layer starts
                // visible. All of them start collapsed and persistent.
                if (layer == structureFullPath || layer == wallSegmentsFullPath)
                    settings.AddVisibility(layer, false);
                else
                    settings.AddVisibility(layer, true);
                settings.AddPersistent(layer);
            }
        }

        public static void DeleteAllObjectsOnSubLayers(RhinoDoc rhinoDoc, Layer layer)
        {
            DeleteAllObjectsOnLayer(rhinoDoc, layer);
            var layers = layer.GetChildren();
            if (layers != null)
                foreach (var child in layers)
                {
                    DeleteAllObjectsOnSubLayers(rhinoDoc, child);
                }
        }

        public static void DeleteInputLayers(RhinoDoc rhinoDoc, Layer layer)
        {
            // Stops at the first output layer, so no output layer or anything under it is cleared
            // here.
            if (!outputLayers.Contains(layer.FullPath))
            {
                DeleteAllObjectsOnLayer(rhinoDoc, layer);
            }
            else
                return;
            var layers = layer.GetChildren();
            if (layers != null)
                foreach (var child in layers)
                {
                    DeleteInputLayers(rhinoDoc, child);
                }
        }

        /// <summary>
        /// Due to the limited management of the save status in ZensavoPanelState,
        /// the Output layers need to be deleted every time a web update is sent.
        /// </summary>
        public static void DeleteOutputLayers(RhinoDoc rhinoDoc, Layer layer)
        {
            try
            {
                // Checks for a deleted or invalid layer before reading FullPath, and then still
                // walks the children, because an output layer can sit below a non-output one.
                if (!layer.IsDeleted && layer.IsValid && outputLayers.Contains(layer.FullPath))
                {
                    DeleteAllObjectsOnLayer(rhinoDoc, layer);
                }

                var layers = layer.GetChildren();
                if (layers != null)
                    foreach (var child in layers)
                    {
                        DeleteOutputLayers(rhinoDoc, child);
                    }
            }
            catch(Rhino.Runtime.DocumentCollectedException)
            {
            }
        }

        public static void DeleteBuildingPositionDefinitions(RhinoDoc rhinoDoc)
        {
            var instanceDefinitions = rhinoDoc.InstanceDefinitions.ToList();
            foreach (var instanceDefinition in instanceDefinitions)
            {
                if (instanceDefinition.IsDeleted || instanceDefinition.Name == null) continue;
                if (instanceDefinition.Name.StartsWith("Zensavo Building Position"))
                    rhinoDoc.InstanceDefinitions.Delete(instanceDefinition);
            }
        }

        public static void DeleteAllObjectsOnLayer(RhinoDoc activeRhinoDoc, Layer layer)
        {
            Rhino.DocObjects.RhinoObject[] objects = activeRhinoDoc.Objects.FindByLayer(layer);
            // Delete is called with quiet set, and the instance definition is removed once no
            // reference to it remains.
            foreach (var obj in objects)
            {
                activeRhinoDoc.Objects.Delete(obj, true, true);

                // if Object is InstanceObject then we need to delete the InstanceDefinition as well
                if (obj is InstanceObject)
                {
                    var instanceObj = obj as InstanceObject;
                    // Once the instance is deleted, an empty reference list means no other object
                    // uses the definition, so it can go too.
                    if (instanceObj.InstanceDefinition.GetReferences(1).Length == 0)
                    {
                        activeRhinoDoc.InstanceDefinitions.Delete(instanceObj.InstanceDefinition);
                    }
                }

            }
        }

        public static void ClearLayer(RhinoDoc rhinoDoc, Layer layer, RhinoLayerSettings layerSettings = null)
        {
            DeleteAllObjectsOnLayer(rhinoDoc, layer);

            // clear out any children layers
            if (layer.GetChildren() != null)
            {
                foreach (var childLayer in layer.GetChildren())
                {
                    DeleteLayer(rhinoDoc, childLayer, layerSettings);
                }
            }
        }

        //This function was created to completely clear Zensavo_building_data from the Rhino layer panel between runseeds and not lose Zensavo_building_data if working on multiple design alternatives.
        public static void DeleteZensavoLayer(RhinoDoc rhinoDoc)
        {
            DeleteLayer(rhinoDoc, rhinoDoc.Layers.FindName(zensavoLayerName), null);
        }

        /// Will recursively delete a Zensavo layer only if it's not in the layerSettings. 
        /// If it's the last Zensavo layer, then it will move current layer to Geometry and then come back to
        /// Zensavo to delete this layer.
        /// Will only delete layers that have nothing tied to them
        public static void DeleteLayer(RhinoDoc rhinoDoc, Layer layer, RhinoLayerSettings layerSettings = null)
        {
            // the default layer is main layer
            if (layer == null) return;

            // delete all the child layers
            if (layer.GetChildren() != null)
            {
                // Children are deleted first, and without layer settings, so they are removed
                // whatever state they are recorded in.
                foreach (var childLayer in layer.GetChildren())
                {
                    DeleteLayer(rhinoDoc, childLayer, null);
                }
            }


            // if we have layerSettings then check to see if we should delete this layer
            if (layerSettings != null && !layerSettings.NeitherInUseNorPersistent(layer.FullPath))
                return;

            // A purge can fail on the current layer. The fallback below moves the current layer
            // elsewhere, purges again and then restores the current layer.
            var deleteResult = rhinoDoc.Layers.Purge(layer.Id, true);

            // if we can't delete the layer, move any object on it to last resort, and delete the layer
            if (!deleteResult)
            {
                var fallbackLayer = FindZensavoLayer(rhinoDoc);
                if (fallbackLayer == null) fallbackLayer = FindZensavoObjectLayer(rhinoDoc);
                // When there is no fallback, or it is the layer being deleted, layer index 0 is used instead.
                if (fallbackLayer == null || fallbackLayer.Id == layer.Id)
                {
                    fallbackLayer = rhinoDoc.Layers.FindIndex(0);
                }
                int currentLayerIndex = rhinoDoc.Layers.CurrentLayerIndex;
                rhinoDoc.Layers.SetCurrentLayerIndex(fallbackLayer.Index, true);
                rhinoDoc.Layers.Purge(layer.Id, true);
                rhinoDoc.Layers.SetCurrentLayerIndex(currentLayerIndex, true);
            }
        }


        public static Layer FindZensavoLayer(RhinoDoc rhinoDoc)
        {
            return rhinoDoc.Layers.FindName(zensavoLayerName);
        }

        public static Layer FindOrCreateZensavoLayer(RhinoDoc rhinoDoc)
        {
            var zensavoLayer = FindZensavoLayer(rhinoDoc);
            if (zensavoLayer == null)
            {
                int index = rhinoDoc.Layers.Add(zensavoLayerName, Color.Black);
                zensavoLayer = rhinoDoc.Layers[index];
            }

            return zensavoLayer;
        }

        public static Layer FindOrCreateRedirectedLayer(RhinoDoc rhinoDoc, string layerFullPath, string geometryGroupName)
        {
            var layer = FindLayerByFullPath(rhinoDoc, layerFullPath);
            if (layer == null)
            {
                var zensavoLayer = FindOrCreateZensavoLayer(rhinoDoc);
                var dataLayer = FindLayerForDataPath(rhinoDoc, zensavoLayer, "inputs/building_mass");
                layer = FindOrCreateSubLayer(rhinoDoc, ZensavoPanelState.Current.LayerSettings, dataLayer, geometryGroupName, false,
                    true);
            }

            return layer;
        }

        public static Layer FindLayerByFullPath(RhinoDoc rhinoDoc, string layerPath)
        {
            var index = rhinoDoc.Layers.FindByFullPath(layerPath, -1);
            if (index == -1) return null;
            return rhinoDoc.Layers[index];
        }

        public static string TranslateLayerPathToDataPath(string layerPath)
        {
            // Removes every "Zensavo::" occurrence rather than only the leading one, then converts
            // "::" to "/" so the result matches the mapping keys.
            layerPath = layerPath.Replace(zensavoLayerName + "::", "");
            layerPath = layerPath.Replace("::", "/");
            // Tries the full path first. On a miss it drops the last segment and retries, so
            // "building mass/grid lines" falls back to "building mass".
            if (LAYER_DATA_PATH_MAPPING.ContainsKey(layerPath))
            {
                return LAYER_DATA_PATH_MAPPING[layerPath];
            }
            else
            {
                // for debugging only
                if (!layerPath.Contains("/"))
                {
                    LogHelper.Debug("Unknown layer " + layerPath, "[Zensavo] ");
                }
                if (layerPath.Contains("/"))
                    return TranslateLayerPathToDataPath(layerPath.Substring(0, layerPath.LastIndexOf("/")));
                else
                    return layerPath;
            }

        }

        public static Layer FindLayerForDataPath(RhinoDoc rhinoDoc, Layer parentLayer, string dataPath)
        {
            string subLayerPath = PipelineHelper.TranslateDataPathToSubLayerPath(dataPath);
            return FindSubLayer(rhinoDoc, parentLayer, subLayerPath);
        }

        public static Layer FindSubLayer(RhinoDoc rhinoDoc, Layer parentLayer, string subLayerPath)
        {
            var path = subLayerPath.Split('/');
            var fullLayerPath = parentLayer.FullPath + "::" + string.Join("::", path);
            var index = rhinoDoc.Layers.FindByFullPath(fullLayerPath, -1);
            if (index == -1)
            {
                return null;
            }
            else
                return rhinoDoc.Layers.FindIndex(index);
        }

        /// <summary>
        /// 
        /// Alert our RhinoLayerSettings that this layer is now being used and not eligible for deletion
        /// Note that if it's updating an already existing layer, then it won't be updated
        /// You have to first delete the layer and then recreate it if you want to change the look of a layer
        /// as compared to the layerSettings this.originalLayerMetaData
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        /// <param name="parentLayer"></param>
        /// <param name="layerName"></param>
        /// <param name="locked"></param>
        /// <param name="visible"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public static Layer FindOrCreateSubLayer(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, Layer parentLayer,
            string layerName, bool locked = false, bool visible = true, string color = null)
        {
            // Data paths use "/" and Rhino uses "::", so "a/b" becomes "a::b" before the lookup.
            layerName = layerName.Replace("/", "::");
            var fullLayerName = parentLayer.FullPath + "::" + layerName;
            var index = rhinoDoc.Layers.FindByFullPath(fullLayerName, -1);
            if (index != -1)
            {
                var layer = rhinoDoc.Layers.FindIndex(index);
                // An existing layer is recoloured on every call, either from the passed HTML
                // colour or from the path default.
                if (!String.IsNullOrEmpty(color))
                    layer.Color = ColorTranslator.FromHtml(color);
                else
                    layer.Color = GetColorForLayer(layer.FullPath);
                MarkLayerInUseAndSetColor(layer, layerSettings, layer.Color);
                return layer;

            }

            // We might want to add a set of layers that have :: within their name
            // like wall-in-out/wall-in::zone-prog 
            // We need to create the contained layer first
            // we can do this recursively
            if (layerName.Contains("::"))
            {
                parentLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, parentLayer,
                    layerName.Substring(0, layerName.LastIndexOf("::")), locked, visible, color);
                // We need to substract the parent layers from the name, otherwise we add a dupplicate parent layer
                layerName = layerName.Substring(layerName.LastIndexOf("::" ) + 2);
            }
                        
            var newLayer = new Layer() {Name = layerName, ParentLayerId = parentLayer.Id, IsVisible = visible, IsLocked = locked};

            var newIndex = rhinoDoc.Layers.Add(newLayer);
            // A negative index means Rhino refused the layer, for example because of an invalid
            // name, and callers then receive null.
            if (newIndex < 0)
            {
                LogHelper.Info("Failed adding layer " + layerName, "[Zensavo] ");
                return null;
            }
            else
            {
                newLayer = rhinoDoc.Layers.FindIndex(newIndex);
                if (!String.IsNullOrEmpty(color))
                    newLayer.Color = ColorTranslator.FromHtml(color);
                else
                    newLayer.Color = GetColorForLayer(newLayer.FullPath);
                MarkLayerInUseAndSetColor(newLayer, layerSettings, newLayer.Color);
                return newLayer;
            }
        }

        public static void MarkLayerInUseAndSetColor(Layer layer, RhinoLayerSettings layerSettings, Color? color)
        {
            // Only leaf layers take the colour, and a null colour leaves the layer colour as it
            // is. Either way the path is recorded as in use.
            if(layer.GetChildren() == null && color != null)
                             layer.Color = color.Value;
            layerSettings.AddInUse(layer.FullPath);
        }

        public static Layer FindOrCreateLayerForDataPath(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, Layer parentLayer, string dataPath, Color color,
            bool locked = false, bool visible = true)
        {
            dataPath = Api.Pipeline.FilterInputOutputPath(dataPath);
            string subLayerPath = PipelineHelper.TranslateDataPathToSubLayerPath(dataPath);
            var layer = FindOrCreateNestedSubLayer(rhinoDoc, layerSettings, parentLayer, subLayerPath, color, locked, visible);
            MarkLayerInUseAndSetColor(layer, layerSettings, color);
            return layer;
        }

        public static Layer FindOrCreateNestedSubLayer(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, Layer parentLayer, string subLayerPath, Color color,
            bool locked = false, bool visible = true)
        {
            var path = subLayerPath.Split('/');
            var fullLayerName = parentLayer.FullPath + "::" + string.Join("::", path);
            var index = rhinoDoc.Layers.FindByFullPath(fullLayerName, -1);
            if (index != -1)
            {
                var layer = rhinoDoc.Layers.FindIndex(index);
                MarkLayerInUseAndSetColor(layer, layerSettings, null);
                return layer;

            }

            var newLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, parentLayer, path[0], locked, visible);
            // Recurses on the rest of the path, so "a/b/c" creates "a", then "b" under it, then
            // "c" under that, one level per call.
            if (path.Length > 1)
            {
                newLayer = FindOrCreateNestedSubLayer(rhinoDoc, layerSettings, newLayer, string.Join("/", path.Skip(1)), color, locked,
                    visible);
            }
            MarkLayerInUseAndSetColor(newLayer, layerSettings, color);
            return newLayer;
        }
        /// <summary>
        /// Deletes all the Zensavo layers that are not part of the Zensavo layerSettings
        /// those would be outdated or no longer viable layers
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        /// <param name="topLayer"></param>
        public static void ClearUnusedLayers(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, Layer topLayer)
        {
            // starting layer went deeper only Custom Geometry, WebMassDisplay,  Variant Stats, Windows & Balcony Display User Uplaods
            foreach (var child in topLayer.GetChildren())
            {
                // skip through the custom geometry, WebMassDisplay,  Variant Stats, Windows & Balcony Display Uplaods
                if (child.FullPath.StartsWith(customGeometryFullPath)
                    || child.FullPath.StartsWith(storyWallsUploadFullPath)
                    || child.FullPath.StartsWith(windowsUploadFullPath)
                    )
                {
                    continue;
                }
                if (layerSettings.NeitherInUseNorPersistent(child.FullPath))
                {
                    DeleteLayer(rhinoDoc, child);
                }
                // if the layer has children we can pass them through recursively
                if (child.GetChildren() != null && child.GetChildren().Length > 0)
                    ClearUnusedLayers(rhinoDoc, layerSettings, child);
            }
        }

        /// <summary>
        /// For each layer grab the data type along with the objects within the layer and form a GeometryGroup
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layer"></param>
        /// <param name="variantDataType"></param>
        public static GeometryGroup GetRhinoLayerGeometryFromLayer(RhinoDoc rhinoDoc, Layer layer, string variantDataType)
        {
            List<GeometryBase> zensavoGeometryList = new List<GeometryBase>();
            var blockInstances = new List<BlockInstance>();
            // Block instances are left out here and gathered separately by
            // GetBlockInstanceGeometry.
            var rhinoObjects = rhinoDoc.Objects.FindByLayer(layer).Where(
                    (rhinoObject) => rhinoObject != null && rhinoObject.GetType() != typeof(InstanceObject)).ToArray();

            rhinoObjects = rhinoObjects.Where(
                (rhObject) => PipelineHelper.VARIANT_DATA_TYPE_MAPPING[variantDataType].Contains(rhObject.Geometry.GetType())).ToArray();
            var geometries = rhinoObjects.Select((rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))).Where((obj) => obj != null).ToList();


            foreach (var geometry in geometries)
            {
                zensavoGeometryList.Add(geometry);
            }

            var layers = layer.GetChildren();
            if (layers != null)
                foreach (var child in layer.GetChildren())
                {
                    var containedGeometry = GetRhinoLayerGeometryFromLayer(rhinoDoc, child, variantDataType);
                    // Each child layer becomes a nested group, so the group tree mirrors the layer
                    // tree.
                    zensavoGeometryList.Add(containedGeometry);
                }

            var zensavoGeometryGroup = new GeometryGroup(zensavoGeometryList.ToArray())
            {
                Name = layer.Name,
                Color = GeometryHelper.ToZensavoColor(layer.Color),
                BlockInstances = blockInstances
            };
            return zensavoGeometryGroup;
        }


        /// <summary>
        /// Through out the ZensavoContext VariantData JSON, some of the layers are redirected differently due to limitations of 
        /// layers within ZensavoContext.
        /// 
        /// A number of these layers are also disabled once the Pathfinder step has been started. The simplest
        /// solution is to make sure that the cached GeometryGroup (ZensavoPanelState.Current.BackendVariantData["outputs/geometry_context"])
        /// that matches the Json in it is created correctly.  This is to get the directly from the Rhino Viewport the objects within the project.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layer"></param>
        /// <param name="layerSettings"></param>
        public static void WriteContextGeometriesToRhino(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, GeometryGroup geometryGroup,
            Layer layer)
        {
            // Layers must exist before geometry is written to them. The definitions are converted
            // in between.
            CreateLayers(rhinoDoc, layerSettings, geometryGroup, layer);
            CreateBlockDefinitions(geometryGroup);
            WriteZensavoGeometryGroupToRhinoLayer(rhinoDoc, layerSettings, geometryGroup, layer);
        }

        /// <summary>
        /// Recursively move through the GeometryGroup, creating Sub Layers for each grouping
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        /// <param name="geometryGroup"></param>
        /// <param name="layer"></param>
        private static void CreateLayers(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, GeometryGroup geometryGroup, Layer layer)
        {
            var subLayers = geometryGroup.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type == "group").Cast<GeometryGroup>().ToList();
            foreach (var subLayerGeometryGroup in subLayers)
            {
                // Centerline and grid lines groups get no layer here, because their content goes
                // to the redirected building mass layers.
                if (subLayerGeometryGroup.Name == centerlineGeometryGroupName || subLayerGeometryGroup.Name == gridLinesGeometryGroupName) continue;
                var layerName = subLayerGeometryGroup.Name;
                var layerColor = GeometryHelper.FromZensavoColor(subLayerGeometryGroup.Color);

                var subLayer = FindOrCreateNestedSubLayer(rhinoDoc, layerSettings, layer, layerName, layerColor);

                CreateLayers(rhinoDoc, layerSettings, subLayerGeometryGroup, subLayer);
            }
        }

        /// <summary>
        /// Rather than writing the ZensavoLayer to rhino, associate it with the previously created ("editable in web") layer, otherwise
        /// the objects won't get correctly written.  The objects are typically recreated if they previously existed. This is the equivalent
        /// of the round-tripping design process when they get fetched again.
        /// </summary>
        /// <param name="redirectedLayer"></param>
        /// <param name="geometryGroup"></param>
        /// <param name="redirectedPath"></param>
        /// <param name="geometryGroupName"></param>
        /// <param name="layerColor"></param>
        private static void RedirectLayer(RhinoDoc rhinoDoc, Layer redirectedLayer, GeometryGroup geometryGroup, string redirectedPath, string geometryGroupName, Color? layerColor = null)
        {
            // The original custom geometry layer is deleted and its content is rewritten on the
            // building mass layer.
            rhinoDoc.Layers.Delete(redirectedLayer);
            var geometries = geometryGroup.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type != "group").ToList();
            var rhinoGeometries = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(geometries, false);
            // The order is reversed before writing. The same is done in
            // WriteZensavoGeometryGroupToRhinoLayer.
            rhinoGeometries.Reverse();

            var layer = FindOrCreateRedirectedLayer(rhinoDoc, redirectedPath, geometryGroupName);
            if(layerColor != null) layer.Color = layerColor.Value;

            RhinoHelper.WriteRhinoGeometriesToLayer(rhinoDoc, rhinoGeometries, layer, true);
        }

        /// <summary>
        /// Recursively get the GeometryGroup the fill in the Rhino layer with all the appropriate Rehino geometry
        /// and any appropriate datastore information.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        /// <param name="geometryGroup"></param>
        /// <param name="layer"></param>
        private static void WriteZensavoGeometryGroupToRhinoLayer(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings, GeometryGroup geometryGroup, Layer layer)
        {
            // Those layers don't need to be deleted as the web endpoint is currently unable to modify these layers
            // Therefor we don't need to create any sub layers, we can recreate the geometry on the layer
            if (layer.FullPath == centerlineFullPath)
            {
                RedirectLayer(rhinoDoc, layer, geometryGroup, centerlineRedirectedPath, centerlineGeometryGroupName, centerlineColor);
                return;
            }

            else if (layer.FullPath == gridLinesFullPath)
            {
                RedirectLayer(rhinoDoc, layer, geometryGroup, gridLinesRedirectedPath, gridLinesGeometryGroupName);
                return;
            }

            var geometries = geometryGroup.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type != "group").ToList();

            //The objects are proceesed with the method that takes care of converting geometries to rhino; this is when the Geometry type changes
            //from being Typed BrepGeometry to Brep; etc.  In this scenario, the objects don't need to be processed (duplicated) as they are
            //immediately re-written back to the layer.
            if (geometryGroup.BlockInstances != null)
                geometries.AddRange(geometryGroup.BlockInstances);
            var rhinoGeometries = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(geometries, false);
            rhinoGeometries.Reverse();
            RhinoHelper.WriteRhinoGeometriesToLayer(rhinoDoc, rhinoGeometries, layer, true);


            var subLayers = geometryGroup.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type == "group").Cast<GeometryGroup>().ToList();
            foreach (var subLayerGeometryGroup in subLayers)
            {
                var layerName = subLayerGeometryGroup.Name;
                var layerColor = GeometryHelper.FromZensavoColor(subLayerGeometryGroup.Color);

                var subLayer = FindOrCreateNestedSubLayer(rhinoDoc, layerSettings, layer, layerName, layerColor);

                WriteZensavoGeometryGroupToRhinoLayer(rhinoDoc, layerSettings, subLayerGeometryGroup, subLayer);
            }
        }

        /// <summary>
        /// Converts the block definitions held by the GeometryGroup into Rhino geometries.
        /// </summary>
        /// <param name="geometryGroup"></param>
        private static void CreateBlockDefinitions(GeometryGroup geometryGroup)
        {
            if (geometryGroup.BlockDefinitions == null) return;

            // The objects are proceesed with the method that takes care of converting geometries to rhino; this is when the Geometry type changes
            // from being Typed BrepGeometry to Brep; etc.  In this scenario, the objects don't need to be processed (duplicated) as they are
            // immediately re-written back to the layer.
            if (geometryGroup.BlockDefinitions != null)
            {
                var rhinoGeometries = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(geometryGroup.BlockDefinitions.Values.Cast<GeometryBase>().ToList(), false);
            }
        }

        /// <summary>
        /// Takes the VariantData groups object,  and prepares the layer variants by marching through the Datagroup and
        /// creaitng the appropriate Instance Definitions, etc
        ///  
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        /// <param name="groups"></param>
        /// <param name="subLayer"></param>
        /// <param name="outputVariantData"></param>
        public static void WriteInputsGroupsToRhinoLayer(RhinoDoc rhinoDoc, VariantData groups, Layer subLayer, Dictionary<string, VariantData> outputVariantData, Project project)
        {
            var inputGroups = (List<InputGroup>)groups.Value;
            var buildings = (List<Building>)outputVariantData["outputs/buildings"]?.Value ?? new List<Building>();
            if (inputGroups != null)
            {
                // Groups with buildings come first in building order, then the remaining groups, so
                // instance creation follows building order.
                var orderedInputGroups = buildings.Join(inputGroups, b => b.InputGroupId, ig => ig.Id, (b, ig) => ig).ToList();
                orderedInputGroups.AddRange(inputGroups.Except(orderedInputGroups));
                foreach (var inputGroup in orderedInputGroups)
                {
                    // Groups without a location get no instance.
                    if (inputGroup.Location == null) continue;

                    var objAttributes = new ObjectAttributes {LayerIndex = subLayer.Index};
                    objAttributes.SetUserString("type", "input_group");
                    objAttributes.SetUserString("id", inputGroup.Id);
                    var insertionPoint = new Rhino.Geometry.Point3d(inputGroup.Location[0], inputGroup.Location[1], inputGroup.Location[2]);
                    // The instance is placed by translation alone, with no direction applied.
                    var translation = Rhino.Geometry.Transform.Translation(inputGroup.Location[0], inputGroup.Location[1], inputGroup.Location[2]);
                    var idx = ZensavoVariantDataIOService.FindOrCreateGroupInstanceDefinition(rhinoDoc, subLayer.Index, outputVariantData, insertionPoint, 
                        inputGroup, project);
                    rhinoDoc.Objects.AddInstanceObject(idx, translation, objAttributes);
                }
            }
        }

        /// <summary>
        /// Gets layer by its path, converts objects within it to zensavo geometries and 
        /// returns it as a new GeometryGroup in the base GeometryGroup
        /// </summary>
        private static GeometryGroup AddRedirectedLayer(RhinoDoc rhinoDoc, GeometryGroup baseGroup, string redirectedPath, string geometryGroupName)
        {
            var layer = FindLayerByFullPath(rhinoDoc, redirectedPath);
            if (layer == null) return baseGroup;

            var objects = rhinoDoc.Objects.FindByLayer(layer);

            var rhinoGeometryGroup = new GeometryGroup
            {
                Name = geometryGroupName,
                Color = "#3f5af8",
                LayerFullPath = null,
            };

            // Convert all the geometries within that layer to zensavo geometries
            var geometries = objects.
                Select((rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))).
                Where((obj) => obj != null).ToList();

            // Items of an existing group with the same name are merged into the new group, but
            // only a missing group is appended. An existing group keeps its old item list.
            var existingRhinoGeometryGroup = baseGroup.items.OfType<GeometryGroup>().ToList().Find(gg => gg.Name == geometryGroupName);
            if (existingRhinoGeometryGroup != null) geometries.AddRange(existingRhinoGeometryGroup.items);

            rhinoGeometryGroup.items = geometries.ToArray();

            //Add found geometries to GeometryGroup
            if (existingRhinoGeometryGroup == null)
            {
                List<GeometryBase> items = baseGroup.items.ToList();
                items.Add(rhinoGeometryGroup);
                baseGroup.items = items.ToArray();
            }

            return baseGroup;
        }

        /// <summary>
        /// Recursively traverses the layer, creating GeometryGroups within the parent GeometryGroup
        /// Called when ZensavoLayer% sublayers need to get updated to Brep Project.
        /// 
        /// If the layer is a 'Context' layer then redirect the contents of the the redirected layer into the first level
        /// of geometry groups.  This Redirects Centerline and Gridlines' objects into 
        /// outputs/geometry_context as a geometry_group, and recomposes this within the Context. 
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layer"></param>
        /// <param name="variantDataType"></param>
        public static VariantData GetRhinoLayerGeometryToContextVariantData(RhinoDoc rhinoDoc, Layer layer, string variantDataType, RhinoLayerSettings layerSettings)
        {
            var geometryGroup = GetRhinoLayerGeometryFromLayer(rhinoDoc, layer, variantDataType);

            if (variantDataType == "context")
            {
                geometryGroup = AddRedirectedLayer(rhinoDoc, geometryGroup, centerlineRedirectedPath, centerlineGeometryGroupName);
                geometryGroup = AddRedirectedLayer(rhinoDoc, geometryGroup, gridLinesRedirectedPath, gridLinesGeometryGroupName);
            }

            //Grabbing the Definitions from the Doc and incouding them in the Context GeometryGroup
            geometryGroup.BlockDefinitions = GeometryHelper.GetDefinitions(rhinoDoc);

            //Fills the block instances (block/ groups) geometry into the geometry instance defintion for context
            GetBlockInstanceGeometry(rhinoDoc, layer, geometryGroup, variantDataType, layerSettings);

            var variantData = new VariantData
            {
                Type = variantDataType,
                Value = geometryGroup
            };
            return variantData;
        }

        /// <summary>
        /// For Block instances find the correct underlying geometry and instance definition for the Block Instance(s) present in
        /// the GeometryGroup and fill them into the geometry instance defintion.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layer"></param>
        /// <param name="group"></param>
        /// <param name="variantDataType"></param>
        /// <param name="layerSettings"></param>
        /// <param name="startingLayer"></param>
        /// <param name="startingGroup"></param>
        private static void GetBlockInstanceGeometry(RhinoDoc rhinoDoc, Layer layer, GeometryGroup group, string variantDataType, RhinoLayerSettings layerSettings,
            Layer startingLayer = null, GeometryGroup startingGroup = null)
        {
            // Records the starting layer and group, so geometry from every nesting level is
            // collected at the top-level group.
            var allGroupItems = group.items.ToList();

            if (startingLayer == null) startingLayer = layer;
            if (startingGroup == null)
            {
                startingGroup = group;
            }
            // Block instances are re-collected from the layer, replacing whatever was there
            // before.
            group.BlockInstances = new List<BlockInstance>();
            var rhinoObjects = rhinoDoc.Objects.FindByLayer(layer).Where(
                (rhinoObject) => rhinoObject != null && rhinoObject.GetType() == typeof(InstanceObject)).ToArray();
            rhinoObjects = rhinoObjects.Where(
                (rhObject) => PipelineHelper.VARIANT_DATA_TYPE_MAPPING[variantDataType].Contains(rhObject.Geometry.GetType())).ToArray();
            var blockGeometries = rhinoObjects.Select((rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))).Where((obj) => obj != null).ToList();
            foreach (var blockGeometry in blockGeometries)
            {
                var blockInstance = blockGeometry as BlockInstance;
                if (blockInstance != null)
                {
                    group.BlockInstances.Add(blockInstance);
                    AddInstancedGeometry(rhinoDoc, startingGroup, startingLayer, blockInstance.BlockInstanceGeometries);
                }
            }

            var subLayers = group.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type == "group").Cast<GeometryGroup>().ToList();
            if (subLayers != null)
                foreach (var subLayerGroup in subLayers)
                {
                    if (subLayerGroup.Name == centerlineGeometryGroupName || subLayerGroup.Name == gridLinesGeometryGroupName) continue;
                    // The matching child layer is created if it is missing, using the group's
                    // colour.
                    var containedLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, layer, subLayerGroup.Name, false, true, subLayerGroup.Color);
                    GetBlockInstanceGeometry(rhinoDoc, containedLayer, subLayerGroup, variantDataType, layerSettings, startingLayer, startingGroup);
                }
        }

        /// <summary>
        /// Recursively traverses the geometry group and 
        /// if it encounters block instances moves them into the 
        /// appropriate geometry in order to put them into context
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="group"></param>
        /// <param name="layer"></param>
        /// <param name="blockInstanceGeometries"></param>
        private static void AddInstancedGeometry(RhinoDoc rhinoDoc, GeometryGroup group, Layer layer, List<GeometryBase> blockInstanceGeometries)
        {
            // Only geometries whose layer path equals this layer are added here, and nested block
            // instances are unwrapped recursively.
            var instanceGeometries = blockInstanceGeometries.Where(g => g.LayerFullPath == layer.FullPath).ToList();

            var allGroupItems = new List<GeometryBase>(group.items);
            foreach (var instanceGeometry in instanceGeometries)
            {
                var blockInstance = instanceGeometry as BlockInstance;
                if (blockInstance != null)
                {
                    AddInstancedGeometry(rhinoDoc, group, layer, blockInstance.BlockInstanceGeometries);
                }
                else
                    allGroupItems.Add(instanceGeometry);
            }
            group.items = allGroupItems.ToArray();
            
            var subLayers = group.items.Where(zensavoObject => zensavoObject != null && zensavoObject.Type == "group").Cast<GeometryGroup>().ToList();
            if (subLayers != null)
                foreach (var subLayerGroup in subLayers)
                {
                    // A group with no child layer, such as a redirected one, holds no instanced
                    // geometry and is skipped.
                    var subLayerIndex = rhinoDoc.Layers.FindByFullPath(layer.FullPath + "::" + subLayerGroup.Name, -1);
                    if (subLayerIndex == -1) continue;
                    var subLayer = rhinoDoc.Layers[subLayerIndex];
                    AddInstancedGeometry(rhinoDoc, subLayerGroup, subLayer, blockInstanceGeometries);
                }
        }

        /// <summary>
        /// This is for the inputs/groups variant data layer in Zensavo.  This is a non-recursive
        /// function as all of the rhino layers are within a corresponding layer for each building in Web
        /// within the Zensavo/inputs/groups layer.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="inputVariantData"></param>
        /// <param name="subLayer"></param>
        /// <returns></returns>
        public static VariantData GetRhinoLayerGeometryToInputGroupVariantData(RhinoDoc rhinoDoc, Dictionary<string, VariantData> inputVariantData, Layer subLayer)
        {
            if (inputVariantData == null) return null;

            // In this particular variant data group we need to create the top level
            // Find the list of InputGroups either from the exisitng in the inputVariantData or 
            // Create one
            VariantData data;
            inputVariantData.TryGetValue("inputs/groups", out data);
            // When there is no groups entry, the groups are rebuilt from the first reference of
            // each "Zensavo Building Position" definition, with a zero direction.
            if (data == null)
            {
                // create an input group variant data list 
                var inputGroups = new List<InputGroup>();

                // Obtain a list of the instance definitions - these will be blocks that contain 
                // objects in the Geometry Data Viewer
                foreach (var instanceDefinition in rhinoDoc.InstanceDefinitions)
                {
                    if (instanceDefinition.IsDeleted) continue;
                    //We only want to filter those starting with Zensavo Building Position.
                    //This is a zensavo creation
                    if (instanceDefinition.Name.StartsWith("Zensavo Building Position"))
                    {
                        // Obtain the given instance references
                        var referenceInstanceDefinition = instanceDefinition.GetReferences(0);
                        if (referenceInstanceDefinition != null && referenceInstanceDefinition.Length > 0)
                        {
                            var instanceObject = referenceInstanceDefinition[0];
                            var id = instanceObject.Attributes.GetUserString("id");
                            if (id != null)
                            {
                                var location = new[]
                                    {instanceObject.InsertionPoint.X, instanceObject.InsertionPoint.Y, instanceObject.InsertionPoint.Z};
                                var transform = referenceInstanceDefinition[0].InstanceXform;
                                var direction = new[] {0.0, 0.0, 0.0};
                                inputGroups.Add(new InputGroup {Id = id, Location = location, Direction = direction});
                            }
                        }
                    }
                }
                data = new VariantData {Type = "array<input_group>", Value = inputGroups};
                inputVariantData.Add("inputs/groups", data);
            }

            // Retrieve the data object associated with the the layer
            // this could be an ID if blockInstance
            // Use the ID to determine which input group to use

            // An input group may already exist in the new model, if so the location will have been already changed
            // by web.  Only overwrite the location if the Input Group does not already have a location 
            // Add a location if it doesn't 

            var rhinoObjects = rhinoDoc.Objects.FindByLayer(subLayer);
            foreach (var rhinoObject in rhinoObjects)
            {
                ObjectAttributes objAttributes = rhinoObject.Attributes;
                // update the location
                string inputGroupId = objAttributes.GetUserString("id");
                if (inputGroupId == null)
                {
                    continue;
                }
                // Find the matching input group object
                InputGroup matchingInputGroup = null;
                // Matches the object's "id" user string to an input group, and adds a new group
                // without a location if none matches.
                matchingInputGroup = ((List<InputGroup>)data.Value).Find(inputGroup => inputGroup.Id == inputGroupId);
                // create one if we don't have a match
                if (matchingInputGroup == null)
                {
                    matchingInputGroup = new InputGroup {Id = inputGroupId};
                    ((List<InputGroup>)data.Value).Add(matchingInputGroup);
                }

                // Fill in the direction of input group, if it isn't null
                Vector3d originalVector = matchingInputGroup.Direction != null ? new Vector3d(matchingInputGroup.Direction[0], matchingInputGroup.Direction[1], matchingInputGroup.Direction[2]) : new Vector3d(1, 0, 0);
                // A group without a location is removed from the list, and the object is skipped.
                if (matchingInputGroup.Location == null)
                {
                    var inputGroups = data.Value as List<InputGroup>;
                    data.Value = inputGroups.Where(inputGroup => inputGroup.Id != matchingInputGroup.Id).ToList();
                    Api.Logging.CaptureWarning("InputGroup with missing location removed");
                    continue;
                }
                Point3d location = new Point3d(matchingInputGroup.Location[0], matchingInputGroup.Location[1], matchingInputGroup.Location[2]);
                Transform rotation = Transform.Rotation(Vector3d.XAxis, originalVector, location);

                // Decompose the objects instance transofmr into X and Y then add it with the rotation.
                var instanceReferenceGeometry = (InstanceReferenceGeometry)rhinoObject.Geometry;
                var transform = instanceReferenceGeometry.Xform;
                Transform instanceRotation;
                Vector3d translationVector;

                // Splits the instance transform into a translation and a rotation within a
                // tolerance of 0.1. The translation becomes the new location.
                transform.DecomposeRigid(out translationVector, out instanceRotation, 0.1);
                Transform finalRotation = rotation * instanceRotation;

                // The new direction is the X axis sent through the base rotation composed with the
                // instance rotation.
                Vector3d finalVector = finalRotation * new Vector3d(1, 0, 0);

                // update the data with the transformed points
                matchingInputGroup.Location = new[] { translationVector.X, translationVector.Y, translationVector.Z };
                matchingInputGroup.Direction = new[] { finalVector.X, finalVector.Y, finalVector.Z };
            }
            return data;
        }

        /// <summary>
        /// Gets the rhino layer objects and transforms them into zensavo geomtries and then into VariantData
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layer"></param>
        /// <param name="type"></param>
        public static VariantData GetRhinoLayerGeometryToVariantData(RhinoDoc rhinoDoc, Layer subLayer, string type)
        {
            Rhino.DocObjects.RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByLayer(subLayer);
            rhinoObjects = rhinoObjects.Where(
                (rhObject) => PipelineHelper.VARIANT_DATA_TYPE_MAPPING[type].Contains(rhObject.Geometry.GetType())).ToArray();
            var geometries = rhinoObjects.Select((rhinoObject => GeometryHelper.ToZensavoGeometry(rhinoObject))).Where((obj) => obj != null).ToList();

            object dataObj = null;
            // Array types hold the whole list. Other types hold only the first geometry, or null
            // when the layer is empty.
            if (type.StartsWith("array"))
            {
                dataObj = geometries;
            }
            else if (geometries.Count > 0)
            {
                dataObj = geometries.ElementAt(0);
            }
            VariantData variantData = new VariantData
            {
                Type = type,
                Value = dataObj
            };
            return variantData;
        }

        /// <summary>
        /// Collects the meshes on the "editable in web" sub layer of the building mass layer
        /// that carry a source id.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="buildingMassLayer"></param>
        public static List<GeometryBase> GetWebMassesFromLayer(RhinoDoc rhinoDoc, Layer buildingMassLayer)
        {
            var webMasses = new List<GeometryBase>();
            if (buildingMassLayer == null) return webMasses; // It's non existing the first time Context brep is run

            var webMassesSubLayer = FindSubLayer(rhinoDoc, buildingMassLayer, webMassLayerName);
            if (webMassesSubLayer == null) return webMasses; // It's non existing the first time Context brep is run

            foreach (var rhinoObject in rhinoDoc.Objects.FindByLayer(webMassesSubLayer))
            {
                var sourceId = rhinoObject.Attributes.GetUserString(LayerHelper.webMassSourceIdKey);
                // Objects without a source id cannot be matched to a web mass, so they are
                // skipped.
                if (String.IsNullOrEmpty(sourceId))
                    continue;

                var mesh = GeometryHelper.ToZensavoGeometry(rhinoObject.Geometry) as Mesh;
                if(mesh == null)
                    continue;

                mesh.SourceId = sourceId;
                webMasses.Add(mesh);
            }
            return webMasses;
        }

        /// <summary>
        /// Makes a layer called "Zensavo" in Rhino, with nested layers for all interior zensavo layers with their corresponding out of the box colors & such.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        public static void PrepareZensavoLayers(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings)
        {
            var zensavoLayer = FindOrCreateZensavoLayer(rhinoDoc);
            // The saved metadata is restored once the sublayers have been created, so the user's
            // layer look is kept.
            layerSettings.RememberSublayerMetaData(zensavoLayer);

            var buildingMassLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, zensavoLayer, "building mass");

            var interiorBlockLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, zensavoLayer, interiorBlockLayerName);

            var customLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, zensavoLayer, "custom geometry");
            // This colour is set after FindOrCreateSubLayer, so it overrides the default from
            // GetColorForLayer.
            customLayer.Color = Color.FromArgb(127, 127, 127);

            FindOrCreateSubLayer(rhinoDoc, layerSettings, zensavoLayer, siteBoundaryLayerName);

            var centerlineLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, buildingMassLayer, centerlineGeometryGroupName);
            var gridLinesLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, buildingMassLayer, gridLinesLayerName);

            var programmingLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, interiorBlockLayer, programsLayerName);
            var structureLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, interiorBlockLayer, structureLayerName);
            var wallSegmentsLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, interiorBlockLayer, wallSegmentsLayerName);
            var dataLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, interiorBlockLayer, dataLayerName);

            layerSettings.RestoreSublayerMetaData(zensavoLayer);
        }

        public static Color GetColorForLayer(string fullPath)
        {
            if (fullPath == interiorBlockFullPath) return Color.FromArgb(48, 48, 48);
            // This colour has an alpha value of 64, so the mass is drawn black at about a quarter
            // opacity.
            if (fullPath == buildingMassFullPath || fullPath == webMassFullPath) return Color.FromArgb(64, 0, 0, 0);
            if (fullPath == centerlineFullPath) return centerlineColor;
            if (fullPath == siteBoundaryFullPath) return siteBoundaryColor;
            // StartsWith makes the colour apply to every layer under this path as well.
            if (fullPath.StartsWith(wallSegmentsFullPath)) return wallSegmentColor;
            if (fullPath.StartsWith(windowsDisplayFullPath)) return windowsDisplayColor;
            if (fullPath.StartsWith(balconiesDisplayFullPath)) return balconiesDisplayColor;

            return Color.Black;
        }

        public static Color GetLayerColorForDataPath(string dataPath)
        {
            if (dataPath == "inputs/groups") return Color.FromArgb(48, 48, 48);
            if (dataPath == "inputs/building_mass") return Color.FromArgb(64, 0, 0, 0);
            if (dataPath == "inputs/site_boundary") return siteBoundaryColor;
            if (dataPath == "outputs/variant_stats") return Color.Black;
            if (dataPath == "outputs/wall_segments") return wallSegmentColor;
            if (dataPath.StartsWith("outputs/")) return defaultOutputLayerColor;
            return Color.Black;
        }

        /// <summary>
        /// Makes a layer called "Zensavo_object" in Rhino, with nested layers for all interior zensavo layers with their corresponding out of the box colors & such.
        /// </summary>
        /// <param name="rhinoDoc"></param>
        /// <param name="layerSettings"></param>
        public static void PrepareZensavoObjectLayers(RhinoDoc rhinoDoc, RhinoLayerSettings layerSettings)
        {
            var zensavoObjectLayer = FindOrCreateZensavoObjectLayer(rhinoDoc);

            foreach (var layerName in zensavoObjectsLayerNames)
            {
                var outputLayer = FindOrCreateSubLayer(rhinoDoc, layerSettings, zensavoObjectLayer, layerName, false, GetLayerVisibility(layerName));
                outputLayer.Color = GetObjectLayerColor(layerName);
                // These layers are emptied and their children are deleted on every preparation.
                ClearLayer(rhinoDoc, outputLayer);
            }
        }

        private static Color GetObjectLayerColor(string layerName)
        {
            switch (layerName)
            {
                case "bounds_inner":
                    return Color.Red;
                case "bounds_outer":
                    return Color.Blue;
                default:
                    return Color.Black;
            }
        }

        private static bool GetLayerVisibility(string layerName)
        {
            // Only a layer named "object_3d" starts hidden, and that name is not in
            // zensavoObjectsLayerNames.
            return layerName != "object_3d";
        }

        private static Layer FindOrCreateZensavoObjectLayer(RhinoDoc rhinoDoc)
        {
            var zensavoObjectLayer = FindZensavoObjectLayer(rhinoDoc);
            if (zensavoObjectLayer == null)
            {
                int index = rhinoDoc.Layers.Add(zensavoObjectsLayer, Color.Black);
                zensavoObjectLayer = rhinoDoc.Layers[index];
            }

            return zensavoObjectLayer;
        }

        public static Layer FindZensavoObjectLayer(RhinoDoc rhinoDoc)
        {
            return rhinoDoc.Layers.FindName(zensavoObjectsLayer);
        }

        public static bool IsFurnitureObjectLayer(Layer layer)
        {

            if (layer == null) return false;

            var objLayers = zensavoObjectsLayerNames.Where(l => layer.FullPath == zensavoObjectsLayer + "::" + l);
            return objLayers.Count() > 0;

        }

        internal static List<string> FilterInputOutputPath(List<string> remoteChangedInputDataPaths)
        {
            List<string> filteredRemoteChangedInputDataPaths = new List<string>();
            foreach (var path in remoteChangedInputDataPaths)
            {
                filteredRemoteChangedInputDataPaths.Add(Api.Pipeline.FilterInputOutputPath(path));
            }
            return filteredRemoteChangedInputDataPaths;
        }

        /// <summary>
        /// Story Wall upload layers are placed first in the rhino document
        /// </summary>
        /// <param name="activeRhinoDoc"></param>
        internal static void  CreateStoryWallUploadLayers(RhinoDoc activeRhinoDoc, RhinoLayerSettings layerSettings, Dictionary<string, VariantData> outputVariantData)
        {
            var stories = outputVariantData["outputs/stories"].Value as List<Story>;
            var buildings = outputVariantData["outputs/buildings"].Value as List<Building>;
            var layerIndex = activeRhinoDoc.Layers.FindByFullPath(storyWallsUploadFullPath, -1);
            if (layerIndex != -1)
            {
                // The upload layer tree is deleted and rebuilt on each run, so each story gets one
                // fresh sublayer.
                DeleteLayer(activeRhinoDoc, activeRhinoDoc.Layers[layerIndex]);
            }
            var storyUploadLayer = FindOrCreateSubLayer(activeRhinoDoc, layerSettings, LayerHelper.FindOrCreateZensavoLayer(activeRhinoDoc), 
            storyWallsUploadLayerName, false, true);

            Dictionary<string, string> buildingIdNameMap = new Dictionary<string, string>();
            foreach (var building in buildings)
            {
                // Only the first name is kept for a duplicate building id.
                if(!buildingIdNameMap.ContainsKey(building.Id))
                    buildingIdNameMap.Add(building.Id, building.Name);
            }
            foreach (var story in stories)
            {
                // The story id is in the form buildingId-storyNumberId
                var storyIdParts = story.Id.Split('-');
                if(storyIdParts.Length != 2) {
                    LogHelper.Debug("CreateStoryWallUploadLayers: StoryId malformed " + story.Id, "[Zensavo] ");
                    continue;
                }
                // An id missing from the building map falls back to the raw id, as in the windows
                // version.
                string buildingName = buildingIdNameMap.ContainsKey(storyIdParts[0]) ? buildingIdNameMap[storyIdParts[0]] : storyIdParts[0];
                string storyName = storyIdParts[1];
                FindOrCreateSubLayer(activeRhinoDoc, layerSettings, storyUploadLayer, buildingName + "-" + storyName, false, true);
            }
        }
        /// <summary>
        /// Window upload layers are placed first in the rhino document
        /// </summary>
        /// <param name="activeRhinoDoc"></param>
        /// <param name="outputVariantData"></param>
        internal static void  CreateWindowsUploadLayers(RhinoDoc activeRhinoDoc, RhinoLayerSettings layerSettings, Dictionary<string, VariantData> outputVariantData)
        {
            if (outputVariantData == null) return;
            // Returns without creating anything when the stories or buildings are missing or have
            // another type.
            if (!(outputVariantData.ContainsKey("outputs/stories") && outputVariantData.ContainsKey("outputs/buildings"))) return;
            var stories = outputVariantData["outputs/stories"].Value as List<Story>;
            var buildings = outputVariantData["outputs/buildings"].Value as List<Building>;
            if (stories == null || buildings == null) return;

            var layerIndex = activeRhinoDoc.Layers.FindByFullPath(windowsUploadFullPath, -1);
            if (layerIndex != -1)
            {
                DeleteLayer(activeRhinoDoc, activeRhinoDoc.Layers[layerIndex]);
            }
            var windowUploadLayer = FindOrCreateSubLayer(activeRhinoDoc, layerSettings, FindOrCreateZensavoLayer(activeRhinoDoc), 
            windowsUploadLayerName, false, true);

            Dictionary<string, string> buildingIdNameMap = new Dictionary<string, string>();
            foreach (var building in buildings)
            {
                if(!buildingIdNameMap.ContainsKey(building.Id))
                    buildingIdNameMap.Add(building.Id, building.Name);
            }
            foreach (var story in stories)
            {
                // The story id is in the form buildingId-storyNumberId
                var storyIdParts = story.Id.Split('-');
                if(storyIdParts.Length != 2) {
                    LogHelper.Debug("CreateWindowsUploadLayers: StoryId malformed " + story.Id, "[Zensavo] ");
                    continue;
                }
                string buildingName = buildingIdNameMap.ContainsKey(storyIdParts[0]) ? buildingIdNameMap[storyIdParts[0]] : storyIdParts[0];
                string storyName = storyIdParts[1];
                FindOrCreateSubLayer(activeRhinoDoc, layerSettings, windowUploadLayer, buildingName + "-" + storyName, false, true);
            }

        }
    }
}
