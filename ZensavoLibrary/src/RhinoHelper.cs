/*
 * Converts geometry from the EvnoLio API model (polylines, polygons, meshes, stored breps, bezier
 * curves, blocks) into RhinoCommon geometry, and writes that geometry onto document layers.
 * ConvertVariantDataToRhinoGeometries picks a conversion from the variant's type string and calls
 * the per-geometry converters or the polygon-to-Brep helpers. The result is a mixed List<object>
 * that WriteRhinoGeometriesToLayer dispatches by runtime type. Block definitions are registered in
 * the active document while converting, and instances come back as InstanceReferenceGeometry that
 * the writer resolves again by definition name. Plugin settings are read and written through the
 * plugin found by ZensavoGuid, while per-document ids live as user strings on the "Zensavo" layer.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Api = EvnoLio;
using Block = EvnoLio.Geometry.BlockDefinition;

namespace Zensavo
{
    public static class RhinoHelper
    {
        /// <summary>
        /// Every settings helper passes this id to PlugIn.Find, so all settings reads and writes go
        /// to the plugin registered under it.
        /// </summary>
        public static readonly Guid ZensavoGuid = new Guid("95046963-29f7-4c67-9c31-2646f17396d9");

        /// <summary>
        /// Backing field for PluginConfig, filled on first read and reused afterwards; being
        /// public, it can also be assigned directly.
        /// </summary>
        public static ConfigHelper _configHelper;

        public static ConfigHelper PluginConfig
        {
            // Lazy creation: the first access builds the ConfigHelper, and later accesses return
            // that same instance.
            get { if (_configHelper == null) _configHelper = new ConfigHelper(); return _configHelper; }
        }

        // Transforms from millimeters to other units
        public static readonly Transform MmToFeet = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mmToFeet);
        public static readonly Transform MmToInches = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mmToInches);
        public static readonly Transform MmToM = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mmToM);
        public static readonly Transform MmToDm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mmToDm);
        public static readonly Transform MmToCm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mmToCm);

        /// <summary>
        /// Inverse scales, kept private: GetBrepTransform starts from one of these to bring stored
        /// brep data into millimetres, then multiplies by one of the public Mm-to scales above.
        /// </summary>
        private static readonly Transform _feetToMm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.feetToMm);
        private static readonly Transform _inchesToMm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.inchesToMm);
        private static readonly Transform _mToMm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.mToMm);
        private static readonly Transform _dmToMm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.dmToMm);
        private static readonly Transform _cmToMm = Rhino.Geometry.Transform.Scale(new Point3d(0, 0, 0), Api.UnitHandler.cmToMm);

        /// <summary>
        /// Rounds first and then formats with the "N" specifier, which adds group separators in the
        /// current culture; round must be a digit count Math.Round accepts, 0 to 15.
        /// </summary>
        public static string NiceNumber(double number, int round = 0)
        {
            // The doubled braces become literal braces, so round 2 builds the format "{0:N2}".
            string format = $"{{0:N{round}}}";
            // Math.Round uses its default midpoint-to-even rounding, so with round 0 the value 2.5
            // gives "2" and 12345.6 gives "12,346" in an en-US culture.
            return string.Format(format, Math.Round(number, round));
        }

        // Helper to set a boolean setting
        internal static void SetSetting(string settingName, bool value)
        {
            // The plugin is found again on each call, and the settings are saved right after the
            // write, so every change is persisted on its own.
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            settingsContainer.Settings.SetBool(settingName, value);
            settingsContainer.SaveSettings();
        }

        // Helper to get a boolean setting
        internal static bool GetBoolSetting(string settingName)
        {
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            // The result of TryGetBool is ignored, so a setting that was never written reads as
            // false.
            settingsContainer.Settings.TryGetBool(settingName, out bool value);
            return value;
        }

        /// <summary>
        /// The quoted key is the stored setting name; the Get and Set helpers for one flag must use
        /// the same string, and renaming it loses values already saved.
        /// </summary>
        internal static void SetAutoSync(bool autoSync)
        {
            SetSetting("AutoSync", autoSync);
        }

        internal static bool GetAutoSync()
        {
            return GetBoolSetting("AutoSync");
        }

        internal static void SetDebug(bool debug)
        {
            SetSetting("Debug", debug);
        }

        internal static bool GetDebug()
        {
            return GetBoolSetting("Debug");
        }

        internal static void SetWorkWithWalls(bool workWithWalls)
        {
            SetSetting("WorkWithWalls", workWithWalls);
        }

        internal static bool GetWorkWithWalls()
        {
            return GetBoolSetting("WorkWithWalls");
        }

        internal static void SetWorkWithWindows(bool workWithWindows)
        {
            SetSetting("WorkWithWindows", workWithWindows);
        }

        internal static bool GetWorkWithWindows()
        {
            return GetBoolSetting("WorkWithWindows");
        }

        /// <summary>
        /// Returns the stored environment name, or "production" when the plugin cannot be found,
        /// the key is missing, or the stored value is null or empty.
        /// </summary>
        internal static string GetEnvironmentName()
        {
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);

            if (settingsContainer == null)
            {
                return "production";
            }

            bool found = settingsContainer.Settings.TryGetString("EnvironmentName", out string environmentName);

            if (!found || environmentName == null || environmentName == "")
            {
                return "production";
            }

            return environmentName;
        }

        // Helper to set a string setting
        internal static void SetSetting(string settingName, string value)
        {
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            settingsContainer.Settings.SetString(settingName, value);
            settingsContainer.SaveSettings();
        }

        internal static void SetEnvironmentName(string environmentName)
        {
            SetSetting("EnvironmentName", environmentName);
        }

        public static Layer FindZensavoLayer(RhinoDoc rhinoDoc)
        {
            // The layer is found by its plain name, so a layer called "Zensavo" anywhere in the tree
            // matches.
            return rhinoDoc.Layers.FindName("Zensavo");
        }

        /// <summary>
        /// Reuses any layer named "Zensavo" that FindZensavoLayer returns; otherwise it adds a
        /// black top-level layer and fetches it through the index that Layers.Add returns.
        /// </summary>
        public static Layer FindOrCreateZensavoLayer(RhinoDoc rhinoDoc)
        {
            Layer zensavoLayer = FindZensavoLayer(rhinoDoc);

            if (zensavoLayer == null)
            {
                int newLayerIndex = rhinoDoc.Layers.Add("Zensavo", System.Drawing.Color.Black);
                zensavoLayer = rhinoDoc.Layers[newLayerIndex];
            }

            return zensavoLayer;
        }

        /// <summary>
        /// The id is stored as a user string on the "Zensavo" layer, so it is kept with the
        /// document's layer table; this setter creates the layer if needed.
        /// </summary>
        public static void SetRhinoDocVariantId(RhinoDoc rhinoDoc, string variantId)
        {
            Layer zensavoLayer = RhinoHelper.FindOrCreateZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return;
            zensavoLayer.SetUserString("variantId", variantId);
        }

        public static string GetRhinoDocVariantId(RhinoDoc rhinoDoc)
        {
            // Uses the find-only lookup, so reading never adds a layer; null comes back when the
            // layer is absent, and also when the key was never set.
            Layer zensavoLayer = RhinoHelper.FindZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return null;
            string variantId = zensavoLayer.GetUserString("variantId");
            return variantId;
        }

        public static void WriteRhinoGeometryToLayer(RhinoDoc rhinoDoc, object rhinoGeometry, Layer layer, bool replace = false)
        {
            // Wraps the single object so the list writer's type dispatch is used for it too.
            List<object> rhinoGeometries = new List<object> { rhinoGeometry };
            RhinoHelper.WriteRhinoGeometriesToLayer(rhinoDoc, rhinoGeometries, layer, replace);
        }

        public static void WriteRhinoGeometriesToLayer(RhinoDoc rhinoDoc, List<object> rhinoGeometries, Layer layer, bool replace = false)
        {
            // With replace, every object already on the layer is deleted first, as a quiet delete
            // that also ignores object modes, so the layer then holds only the new geometry.
            if (replace)
            {
                RhinoObject[] existingObjects = rhinoDoc.Objects.FindByLayer(layer);
                foreach (RhinoObject obj in existingObjects)
                {
                    rhinoDoc.Objects.Delete(obj, true, true);
                }
            }

            // One attributes object is shared by every add, and only its layer index is set, so
            // all pieces land on the given layer with default attributes.
            ObjectAttributes attributes = new ObjectAttributes
            {
                LayerIndex = layer.Index
            };

            // The type tests run in order. Polyline, Point3d and Line are structs and BezierCurve
            // is not a GeometryBase, so each is matched before the final GeometryBase cast. A
            // nested list is written through a recursive call without replace, so it does not
            // delete the objects this call has just added.
            foreach (object rhinoGeometry in rhinoGeometries)
            {
                if (rhinoGeometry is Polyline polyline)
                {
                    // The polyline's points are copied into an array and added as a polyline curve
                    // object.
                    rhinoDoc.Objects.AddPolyline(polyline.ToArray(), attributes);
                }
                else if (rhinoGeometry is Point3d point)
                {
                    rhinoDoc.Objects.AddPoint(point, attributes);
                }
                else if (rhinoGeometry is Mesh mesh)
                {
                    rhinoDoc.Objects.AddMesh(mesh, attributes);
                }
                else if (rhinoGeometry is NurbsCurve curve)
                {
                    rhinoDoc.Objects.AddCurve(curve, attributes);
                }
                else if (rhinoGeometry is BezierCurve bezier)
                {
                    // A BezierCurve is not a document object type, so it is converted to a NURBS
                    // curve before it is added.
                    NurbsCurve nurbsCurve = bezier.ToNurbsCurve();
                    rhinoDoc.Objects.AddCurve(nurbsCurve, attributes);
                }
                else if (rhinoGeometry is InstanceReferenceGeometry instanceReference)
                {
                    // The parent definition's name is read from rhinoDoc by id, and its index is
                    // then found again by that name through FindInstanceDefinition, which searches
                    // RhinoDoc.ActiveDoc. The reference's Xform places the new instance.
                    string parentBlockName = rhinoDoc.InstanceDefinitions.FindId(instanceReference.ParentIdefId).Name;
                    int instanceIndex = FindInstanceDefinition(parentBlockName);
                    rhinoDoc.Objects.AddInstanceObject(instanceIndex, instanceReference.Xform, attributes);
                }
                else if (rhinoGeometry is Line line)
                {
                    // A Line struct is wrapped in a LineCurve so it can be added as a curve.
                    rhinoDoc.Objects.AddCurve(new LineCurve(line), attributes);
                }
                else if (rhinoGeometry is List<object> polylines)
                {
                    // A polygon or multipolygon converts to the list of its polylines.
                    WriteRhinoGeometriesToLayer(rhinoDoc, polylines, layer);
                }
                else if (rhinoGeometry != null)
                {
                    // Any other type goes to a GeometryBase cast. A wall without mesh converts to
                    // null and is skipped.
                    rhinoDoc.Objects.Add((GeometryBase)rhinoGeometry, attributes);
                }
            }
        }

        /// <summary>
        /// Returns an array of zero or one Brep and never null, so callers can AddRange the result
        /// directly.
        /// </summary>
        public static Brep[] PolygonToBrep(Api.Geometry.Polygon polygon)
        {
            Brep firstLoop = PolygonToPlanarBrepWithHoles(polygon);
            return firstLoop != null ? new Brep[] { firstLoop } : new Brep[0];
        }

        /// <summary>
        /// Builds a solid slab: the planar face is extruded along -Z by thickness, so a thickness
        /// of 200 gives the axis (0,0,0) to (0,0,-200) and the polygon's plane becomes the top
        /// face.
        /// </summary>
        public static Brep PolygonToSlab(Api.Geometry.Polygon polygon, double thickness)
        {
            Brep planarBrep = PolygonToPlanarBrepWithHoles(polygon);

            if (planarBrep == null || planarBrep.Faces.Count == 0) return null;

            LineCurve extrusionAxis = new LineCurve(Point3d.Origin, new Point3d(0, 0, -thickness));
            // Only the first face is extruded, and the extrusion is capped.
            Brep brep = planarBrep.Faces[0].CreateExtrusion(extrusionAxis, true);

            // An inward-oriented solid is flipped, so the returned slab's normals point outward.
            if (brep != null && brep.SolidOrientation == BrepSolidOrientation.Inward)
                brep.Flip();

            return brep;
        }

        /// <summary>
        /// The first polyline is treated as the outer boundary and the rest as holes; every
        /// planar-Brep and boolean call uses an absolute tolerance of 0.1.
        /// </summary>
        public static Brep PolygonToPlanarBrepWithHoles(Api.Geometry.Polygon polygon)
        {
            if (polygon?.Polylines == null || polygon.Polylines.Length == 0)
                return null;

            var curves = PolygonToCurves(polygon);
            if (curves.Count == 0)
                return null;

            // A single closed curve needs no hole handling, so the first planar Brep is returned,
            // or null if none was made.
            if (curves.Count == 1)
            {
                var breps = Brep.CreatePlanarBreps(curves, 0.1);
                return breps != null && breps.Length > 0 ? breps[0] : null;
            }
            else
            {
                // First attempt: all curves are passed together, and CreatePlanarBreps may nest
                // the inner curves as holes in one face.
                var breps = Brep.CreatePlanarBreps(curves, 0.1);

                // More than one loop on the first face means the holes were trimmed in, for
                // example an outer square around one inner square gives a face with two loops,
                // which is accepted.
                if (breps != null && breps.Length > 0 && HasInnerLoop(breps[0]))
                {
                    return breps[0];
                }

                // Second attempt: the holes are subtracted from the outer curve with a curve
                // boolean difference, and the trimmed curves are made planar again.
                var holeCurves = curves.Skip(1).ToList();
                var holeTrimmedCurves = Curve.CreateBooleanDifference(curves[0], holeCurves, 0.1);

                if (holeTrimmedCurves != null && holeTrimmedCurves.Length > 0)
                {
                    var retryBrep = Brep.CreatePlanarBreps(holeTrimmedCurves, 0.1);
                    if (retryBrep != null && retryBrep.Length > 0)
                        return retryBrep[0];
                }

                // When both attempts fail to give a holed face, the first-attempt Brep is returned
                // as it is, which may have no holes, or null if that attempt made nothing.
                return breps != null && breps.Length > 0 ? breps[0] : null;
            }
        }

        /// <summary>
        /// Converts each polyline to a PolylineCurve. If the first polyline does not convert, an
        /// empty list is returned so no outer boundary is used. A later failure only drops that
        /// hole.
        /// </summary>
        private static List<Curve> PolygonToCurves(Api.Geometry.Polygon polygon)
        {
            var curves = new List<Curve>();

            foreach (var polyline in polygon.Polylines)
            {
                var rhinoGeometry = ConvertZensavoGeometryToRhinoGeometry(polyline);
                if (rhinoGeometry is Polyline rhinoPolyline)
                    curves.Add(rhinoPolyline.ToPolylineCurve());
                else if (curves.Count == 0)
                    return new List<Curve>();
            }

            return curves;
        }

        private static bool HasInnerLoop(Brep brep)
        {
            // A face has one outer loop, so a count above one means at least one inner loop, a
            // hole.
            return brep != null && brep.Faces.Count > 0 && brep.Faces[0].Loops.Count > 1;
        }

        /// <summary>
        /// Dispatches on the variant's type string and casts Value to the matching concrete list; a
        /// value of another shape throws InvalidCastException. The "context" type and unknown types
        /// give an empty list.
        /// </summary>
        public static List<object> ConvertVariantDataToRhinoGeometries(Api.VariantData variantData)
        {
            var rhinoGeometries = new List<object>();

            if (variantData.Type == "array<array<mesh>>" || variantData.Type == "array<array<polyline>>")
            {
                // Nested arrays are flattened: every inner list is converted and appended in
                // order.
                foreach (List<Api.Geometry.GeometryBase> geometryList in (List<List<Api.Geometry.GeometryBase>>)variantData.Value)
                {
                    rhinoGeometries.AddRange(ConvertZensavoGeometryToRhinoGeometries(geometryList));
                }
            }
            else if (variantData.Type == "array<mesh>"
                  || variantData.Type == "array<polyline>"
                  || variantData.Type == "array<point>"
                  || variantData.Type == "array<brep>")
            {
                rhinoGeometries.AddRange(ConvertZensavoGeometryToRhinoGeometries((List<Api.Geometry.GeometryBase>)variantData.Value));
            }
            else if (variantData.Type == "site_boundary")
            {
                // The `as` gives null for a value that is not a MultiPolygon, conversion of null
                // returns null, the pattern fails, and nothing is added.
                if (ConvertZensavoGeometryToRhinoGeometry(variantData.Value as Api.Geometry.MultiPolygon) is List<object> polylines)
                    rhinoGeometries.AddRange(polylines);
            }
            else if (variantData.Type == "array<foundation>")
            {
                foreach (Api.Foundation foundation in (List<Api.Foundation>)variantData.Value)
                {
                    // Each foundation contributes its converted meshes, including any block
                    // definitions or instances they hold.
                    rhinoGeometries.AddRange(ConvertZensavoGeometryToRhinoGeometries(foundation.Meshes));
                }
            }
            else if (variantData.Type == "array<story>")
            {
                foreach (Api.Story story in (List<Api.Story>)variantData.Value)
                {
                    // The `as` gives null when the exterior polygon is not a Polygon, and the Brep
                    // helpers turn that into an empty array.
                    Brep[] breps = PolygonToBrep(story.ExteriorPolygon as Api.Geometry.Polygon);

                    if (breps != null)
                    {
                        rhinoGeometries.AddRange(breps);
                    }
                }
            }
            else if (variantData.Type == "array<unit>")
            {
                foreach (Api.Unit unit in (List<Api.Unit>)variantData.Value)
                {
                    // This is a direct cast, so a unit polygon that is not a Polygon throws
                    // InvalidCastException instead of being skipped; a polygon that gives no Brep
                    // adds nothing.
                    Brep unitBrep = PolygonToPlanarBrepWithHoles((Api.Geometry.Polygon)unit.Polygon);
                    if (unitBrep != null)
                        rhinoGeometries.Add(unitBrep);
                }
            }
            else if (variantData.Type == "array<wall>")
            {
                foreach (Api.Wall wall in (List<Api.Wall>)variantData.Value)
                {
                    Api.Geometry.Mesh wallMesh = (Api.Geometry.Mesh)wall.Mesh;
                    // The conversion result is added even when it is null;
                    // WriteRhinoGeometriesToLayer skips null entries.
                    rhinoGeometries.Add(ConvertZensavoGeometryToRhinoGeometry(wallMesh));
                }
            }
            else if (variantData.Type == "array<space>")
            {
                foreach (Api.Space space in (List<Api.Space>)variantData.Value)
                {
                    // Space polygons are typed as Polygon already, so no cast is needed; null
                    // results are left out.
                    Brep spaceBrep = PolygonToPlanarBrepWithHoles(space.Polygon);
                    if (spaceBrep != null)
                        rhinoGeometries.Add(spaceBrep);
                }
            }
            else if (variantData.Type == "array<floor>")
            {
                foreach (Api.Floor floor in (List<Api.Floor>)variantData.Value)
                {
                    Api.Geometry.Mesh floorMesh = floor.Mesh;
                    // As with walls, a null conversion result is still appended to the list.
                    rhinoGeometries.Add(ConvertZensavoGeometryToRhinoGeometry(floorMesh));
                }
            }
            else if (variantData.Type == "context")
            {
            }

            return rhinoGeometries;
        }

        internal static string GetStringSetting(string settingName)
        {
            // The missing-plugin case is only logged here before the plugin's settings are read; a
            // key that is not stored leaves value null.
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            if (settingsContainer == null) LogHelper.Debug("Plugin was null", "[Zensavo] ");
            settingsContainer.Settings.TryGetString(settingName, out string value);
            return value;
        }

        internal static string GetUserId()
        {
            return GetStringSetting("UserId");
        }

        internal static string GetRefreshToken()
        {
            // The token is stored encrypted; a missing value or one that TokenProtector cannot
            // decrypt gives an empty string.
            string encryptedToken = GetStringSetting("RefreshToken");
            return TokenProtector.TryDecrypt(encryptedToken, out string plainText) ? plainText : "";
        }

        internal static void SignoutUser()
        {
            // Removes both credentials and saves once, so GetUserId and GetRefreshToken then see
            // no stored values.
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            settingsContainer.Settings.DeleteItem("RefreshToken");
            settingsContainer.Settings.DeleteItem("UserId");
            settingsContainer.SaveSettings();
        }

        internal static void SaveRefreshToken(string refreshToken, string userId)
        {
            Rhino.PlugIns.PlugIn settingsContainer = Rhino.PlugIns.PlugIn.Find(ZensavoGuid);
            // Only the refresh token is encrypted; the user id is stored as plain text.
            settingsContainer.Settings.SetString("RefreshToken", TokenProtector.Encrypt(refreshToken));
            settingsContainer.Settings.SetString("UserId", userId);
            // The token entry is hidden from the settings user interface, and a single save
            // persists all three changes.
            settingsContainer.Settings.HideSettingFromUserInterface("RefreshToken");
            settingsContainer.SaveSettings();
        }

        private static int FindInstanceDefinition(string blockName)
        {
            // Searches the active document, not a document passed in, by definition name; -1 is
            // the not-found value that callers test.
            var doc = RhinoDoc.ActiveDoc;
            InstanceDefinition existingDefinition = doc.InstanceDefinitions.Find(blockName);
            if (existingDefinition != null)
            {
                return existingDefinition.Index;
            }
            else
                return -1;
        }

        /// <summary>
        /// Works in two passes over the list. The first pass registers every block definition in
        /// the active document. The second pass emits instances and plain geometry, so an instance
        /// can reference a definition that appears later in the same list. Definitions themselves
        /// add nothing to the result.
        /// </summary>
        public static List<object> ConvertZensavoGeometryToRhinoGeometries(List<Api.Geometry.GeometryBase> geometries, bool bezierToNurbs = false)
        {
            if (geometries == null) return new List<object>();
            var rhinoGeometries = new List<object>();

            foreach (var geometry in geometries)
            {
                if (geometry is Block blockDefinition)
                {
                    // The two lists are passed side by side to InstanceDefinitions.Add, one
                    // attributes entry for each geometry.
                    var blockRhinoGeometries = new List<GeometryBase>();
                    // Assign properties to layer
                    var blockObjectProperties = new List<ObjectAttributes>();
                    // Each geometry is converted on its own and its attributes are added once for
                    // every piece it gives, so both lists stay aligned; a geometry without a
                    // LayerFullPath goes to the current layer.
                    foreach (var blockGeometry in blockDefinition.BlockGeometries)
                    {
                        // The current layer is the default, used when the block geometry has no
                        // layer path.
                        var blockObjectAttributes = new ObjectAttributes { LayerIndex = RhinoDoc.ActiveDoc.Layers.CurrentLayerIndex };
                        if (blockGeometry.LayerFullPath != null)
                        {
                            int layerIndex = RhinoDoc.ActiveDoc.Layers.FindByFullPath(blockGeometry.LayerFullPath, -1);
                            if (layerIndex == -1)
                            {
                                LogHelper.Debug("Layer not found " + blockGeometry.LayerFullPath, "[Zensavo] ");
                            }
                            // A layer index of -1 is still used here.
                            blockObjectAttributes.LayerIndex = layerIndex;
                        }
                        // Each block geometry is converted recursively as a one-element list.
                        // Polylines come back as structs and are turned into PolylineCurve,
                        // because a definition takes GeometryBase. Any other result, including
                        // null, is logged and left out without adding attributes.
                        foreach (var curveGeometry in ConvertZensavoGeometryToRhinoGeometries(new List<Api.Geometry.GeometryBase> { blockGeometry }))
                        {
                            if (curveGeometry is GeometryBase curveGeometryBase)
                            {
                                blockRhinoGeometries.Add(curveGeometryBase);
                            }
                            else if (curveGeometry is Rhino.Geometry.Polyline polyline)
                            {
                                blockRhinoGeometries.Add(polyline.ToPolylineCurve());
                            }
                            else
                            {
                                Api.Logging.CaptureWarning("ConvertZensavoGeometryToRhinoGeometries: Unknown geometry type " + curveGeometry?.GetType() + " in block definition " + blockDefinition?.BlockName);
                                continue;
                            }
                            blockObjectProperties.Add(blockObjectAttributes);
                        }
                    }

                    // The definition uses the block's name, an empty description and the world
                    // origin as its base point.
                    RhinoDoc.ActiveDoc.InstanceDefinitions.Add(blockDefinition.BlockName, "", new Point3d(0, 0, 0), blockRhinoGeometries, blockObjectProperties);
                }
            }

            // Then add instances after all definitions are created
            foreach (var geometry in geometries)
            {
                if (geometry is Api.Geometry.BlockInstance blockInstance)
                {
                    // An instance whose definition name is not found in the active document is
                    // dropped without a message.
                    int parentBlockIndex = FindInstanceDefinition(blockInstance.BlockName);
                    if (parentBlockIndex != -1)
                    {
                        var parentBlock = RhinoDoc.ActiveDoc.InstanceDefinitions[parentBlockIndex];
                        var transform = new Transform();
                        // The 16-number transform is read row by row, with index i*4+j going to
                        // row i and column j; so index 3 lands in row 0, column 3, the X
                        // translation.
                        for (int i = 0; i < 4; i++)
                        {
                            for (int j = 0; j < 4; j++)
                            {
                                transform[i, j] = blockInstance.Transform[i * 4 + j];
                            }
                        }
                        // The reference only holds the definition id and the placement;
                        // WriteRhinoGeometriesToLayer turns it into a document instance object.
                        var pendingInstanceReference = new InstanceReferenceGeometry(parentBlock.Id, transform);
                        rhinoGeometries.Add(pendingInstanceReference);
                    }
                }
                else if (geometry.BlockInstanceId == null || geometry.BlockInstanceId == "")
                {
                    rhinoGeometries.Add(ConvertZensavoGeometryToRhinoGeometry(geometry, bezierToNurbs));
                }
            }

            return rhinoGeometries;
        }

        public static List<object> ConvertZensavoGeometryToRhinoGeometries(List<Api.Geometry.Polyline> geometries)
        {
            if (geometries == null) return new List<object>();
            // Null conversion results are filtered out, so the list holds only Rhino Polyline
            // values.
            return geometries.Select((geometry) => ConvertZensavoGeometryToRhinoGeometry(geometry)).Where(geometry => geometry != null).ToList();
        }

        public static Point3d ConvertZensavoPointToRhinoPoint(this double[] zensavoPoint)
        {
            // Extension method; the array needs at least three entries, or an
            // IndexOutOfRangeException is thrown.
            return new Point3d(zensavoPoint[0], zensavoPoint[1], zensavoPoint[2]);
        }

        // Helper method to convert Zensavo geometry to Rhino geometry
        public static object ConvertZensavoGeometryToRhinoGeometry(Api.Geometry.GeometryBase geometry, bool bezierToNurbs = false)
        {

            // The result type depends on the input: Polyline, Line, Point3d, BezierCurve or
            // NurbsCurve, Brep or Mesh, or a List<object> of polylines for polygons. Null input
            // and unhandled types give null.
            object rhinoGeometry = null;

            if (geometry == null)
            {
                return null;
            }

            if (geometry is Api.Geometry.Polyline)
            {
                var zensavoPolyline = geometry as Api.Geometry.Polyline;
                var rhinoPolyline = new Rhino.Geometry.Polyline();
                foreach (double[] point in zensavoPolyline.points)
                {
                    // Every point must hold x, y and z; extra entries are ignored.
                    rhinoPolyline.Add(point[0], point[1], point[2]);
                }
                rhinoGeometry = rhinoPolyline;
            }
            else if (geometry is Api.Geometry.Polygon)
            {
                var zensavoPolygon = geometry as Api.Geometry.Polygon;
                // A polygon becomes the list of its converted polylines; null Polylines give an
                // empty list.
                rhinoGeometry = ConvertZensavoGeometryToRhinoGeometries(zensavoPolygon.Polylines?.ToList());
            }
            else if (geometry is Api.Geometry.Line)
            {
                var zensavoLine = geometry as Api.Geometry.Line;
                // Only the first two points are used, as start and end.
                var rhinoLine = new Rhino.Geometry.Line(zensavoLine.points[0][0], zensavoLine.points[0][1], zensavoLine.points[0][2], zensavoLine.points[1][0], zensavoLine.points[1][1], zensavoLine.points[1][2]);
                rhinoGeometry = rhinoLine;
            }
            else if (geometry is Api.Geometry.Mesh)
            {
                var zensavoMesh = geometry as Api.Geometry.Mesh;
                if (zensavoMesh.rhinoBrep != null)
                {
                    // The stored brep object is serialized back to JSON so that
                    // CommonObject.FromJSON can rebuild a RhinoCommon object from it.
                    var jsonBrep = JsonConvert.SerializeObject(zensavoMesh.rhinoBrep);
                    var success = false;
                    try
                    {
                        rhinoGeometry = Rhino.Runtime.CommonObject.FromJSON(jsonBrep);
                        success = true;
                    }
                    catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException)
                    {
                        success = false;
                    }
                    catch (Exception ex)
                    {
                        Api.Logging.CaptureExceptionWithContext(ex, new Dictionary<string, string>
                        {
                            { "operation", "ConvertZensavoGeometryToRhinoGeometry" },
                            { "error_type", "unexpected" },
                            { "fallback_action", "mesh_creation" }
                        });
                        success = false;
                    }

                    if (success && rhinoGeometry is Rhino.Geometry.Brep brep)
                    {
                        // The rebuilt Brep is scaled from its stored unit into the current unit
                        // before it is returned.
                        var transform = GetBrepTransform(zensavoMesh.rhinoBrepUnitType);

                        brep.Transform(transform);
                        rhinoGeometry = brep;
                    }
                    else
                    {
                        if (success)
                        {
                            Api.Logging.CaptureWarning("Brep deserialization produced unexpected type: " + (rhinoGeometry?.GetType()?.ToString() ?? "null") + ", falling back to mesh");
                        }

                        // The fallback mesh gets the same unit transform as the Brep would have
                        // had. Meshes without a stored brep, in the branch below, are returned
                        // with no transform.
                        var mesh = CreateMeshFromZensavoMesh(zensavoMesh);
                        var transform = GetBrepTransform(zensavoMesh.rhinoBrepUnitType);
                        mesh.Transform(transform);
                        rhinoGeometry = mesh;
                    }
                }
                else
                {
                    rhinoGeometry = CreateMeshFromZensavoMesh(zensavoMesh);
                }
            }
            else if (geometry is Api.Geometry.Point)
            {
                var zensavoPoint = geometry as Api.Geometry.Point;
                var rhinoPoint = new Rhino.Geometry.Point3d(zensavoPoint.x, zensavoPoint.y, zensavoPoint.z);
                rhinoGeometry = rhinoPoint;
            }
            else if (geometry is Api.Geometry.BezierCurve)
            {
                var zensavoBezier3D = geometry as Api.Geometry.BezierCurve;
                List<Rhino.Geometry.Point3d> rhinoPoints = new List<Rhino.Geometry.Point3d>();
                foreach (double[] point in zensavoBezier3D.points)
                {
                    rhinoPoints.Add(new Rhino.Geometry.Point3d(point[0], point[1], point[2]));
                }
                // With bezierToNurbs the curve is returned as a NURBS curve; otherwise the
                // BezierCurve is returned, and WriteRhinoGeometriesToLayer converts it when
                // writing.
                if (bezierToNurbs)
                {
                    var bezier = new Rhino.Geometry.BezierCurve(rhinoPoints);
                    rhinoGeometry = bezier.ToNurbsCurve();
                }
                else
                    rhinoGeometry = new Rhino.Geometry.BezierCurve(rhinoPoints);
            }
            else if (geometry is Api.Geometry.MultiPolygon)
            {
                var zensavoMultiPolygon3D = geometry as Api.Geometry.MultiPolygon;
                var polylines = new List<object>();
                // A null Polygons array is treated as empty, and a null polygon or null polyline
                // array contributes nothing; the polylines of every polygon are flattened into one
                // list.
                foreach (var zensavoPolygon in zensavoMultiPolygon3D.Polygons ?? new Api.Geometry.Polygon[0])
                {
                    polylines.AddRange(ConvertZensavoGeometryToRhinoGeometries(zensavoPolygon?.Polylines?.ToList()));
                }
                rhinoGeometry = polylines;
            }

            return rhinoGeometry;
        }

        // Helper method to create a Rhino mesh from a Zensavo mesh
        private static Rhino.Geometry.Mesh CreateMeshFromZensavoMesh(Api.Geometry.Mesh zensavoMesh)
        {
            var rhinoMesh = new Rhino.Geometry.Mesh();
            // Double-precision vertices keep large coordinates from losing precision.
            rhinoMesh.Vertices.UseDoublePrecisionVertices = true;

            foreach (double[] vertex in zensavoMesh.vertices)
            {
                rhinoMesh.Vertices.Add(vertex[0], vertex[1], vertex[2]);
            }

            // Triangles and quads are added; faces with any other vertex count are skipped without
            // a message.
            foreach (int[] face in zensavoMesh.faces)
            {
                if (face.Length == 3)
                {
                    rhinoMesh.Faces.AddFace(new MeshFace(face[0], face[1], face[2]));
                }
                else if (face.Length == 4)
                {
                    rhinoMesh.Faces.AddFace(new MeshFace(face[0], face[1], face[2], face[3]));
                }
            }

            if (zensavoMesh.vertexColors != null)
            {
                // Colors are mapped in vertex order through GeometryHelper.FromZensavoColor, one
                // color for each vertex.
                var colors = zensavoMesh.vertexColors.Select(color => GeometryHelper.FromZensavoColor(color)).ToArray();
                rhinoMesh.VertexColors.SetColors(colors);
            }

            // Normals are computed, then Compact removes vertices no face uses.
            rhinoMesh.Normals.ComputeNormals();
            rhinoMesh.Compact();

            if (!rhinoMesh.IsValid)
            {
                // Only cull degenerate faces for meshes that are actually invalid
                rhinoMesh.Faces.CullDegenerateFaces();
            }

            // A mesh still invalid after culling is only logged with Rhino's validity report and
            // is returned as it is.
            if (!rhinoMesh.IsValid)
            {
                // Log reason for invalid mesh
                rhinoMesh.IsValidWithLog(out string log);
                LogHelper.Debug("Invalid Mesh:" + log, "[Zensavo] ");
            }

            return rhinoMesh;
        }

        private static Transform GetBrepTransform(string rhinoBrepUnitType)
        {
            // Starts at identity, so a unit string other than the five listed, or null, is taken
            // as millimetres already.
            var transform = Rhino.Geometry.Transform.Identity;
            if (rhinoBrepUnitType == "feet")
                transform = _feetToMm;
            else if (rhinoBrepUnitType == "cm")
                transform = _cmToMm;
            else if (rhinoBrepUnitType == "m")
                transform = _mToMm;
            else if (rhinoBrepUnitType == "dm")
                transform = _dmToMm;
            else if (rhinoBrepUnitType == "inches")
                transform = _inchesToMm;

            // convert from mm to unit
            if (Api.UnitHandler.Units == Api.UnitHandler.UnitType.feet)
                transform *= MmToFeet;
            else if (Api.UnitHandler.Units == Api.UnitHandler.UnitType.inches)
                transform *= MmToInches;
            else if (Api.UnitHandler.Units == Api.UnitHandler.UnitType.cm)
                transform *= MmToCm;
            else if (Api.UnitHandler.Units == Api.UnitHandler.UnitType.dm)
                transform *= MmToDm;
            else if (Api.UnitHandler.Units == Api.UnitHandler.UnitType.m)
                transform *= MmToM;

            // Uniform scales about the origin commute, so the result is one scale equal to the
            // product of the two factors; for example, "cm" data shown in metres gets the cm-to-mm
            // factor times the mm-to-m factor.
            return transform;
        }

        public static bool IsBlockEditOpen(RhinoDoc rhinoDoc)
        {
            // Check for block edit user data in Rhino geometry objects
            foreach (var obj in rhinoDoc.Objects)
            {
                // Scans the user data on every object's attributes and compares each runtime full
                // type name to a string, so no compile-time reference to that type is needed; the
                // cost grows with the object count.
                if (obj.Attributes.UserData.Count > 0)
                {
                    foreach (var userData in obj.Attributes.UserData)
                    {
                        if (userData != null && userData.GetType().ToString() == "BlockEdit.BlockEditUserData")
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        internal static void SetRhinoDocOrganizationId(RhinoDoc rhinoDoc, string organizationId)
        {
            // Same layer user-string storage as the variant id, under the key "organizationId";
            // the setter creates the layer when needed.
            Layer zensavoLayer = RhinoHelper.FindOrCreateZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return;
            zensavoLayer.SetUserString("organizationId", organizationId);
        }

        internal static string GetRhinoDocOrganizationId(RhinoDoc rhinoDoc)
        {
            // Find-only, as with the variant id; null when the layer or the key is absent.
            Layer zensavoLayer = RhinoHelper.FindZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return null;
            string organizationId = zensavoLayer.GetUserString("organizationId");
            return organizationId;
        }

        internal static void SetRhinoDocProjectId(RhinoDoc rhinoDoc, string projectId)
        {
            // Stored under "projectId" on the same layer as the variant and organization ids.
            Layer zensavoLayer = RhinoHelper.FindOrCreateZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return;
            zensavoLayer.SetUserString("projectId", projectId);
        }

        internal static string GetRhinoDocProjectId(RhinoDoc rhinoDoc)
        {
            // Returns null without creating the layer when it does not exist.
            Layer zensavoLayer = RhinoHelper.FindZensavoLayer(rhinoDoc);
            if (zensavoLayer == null) return null;
            string projectId = zensavoLayer.GetUserString("projectId");
            return projectId;
        }

        // Helper method to convert Zensavo Vector to Rhino Vector3d
        public static Vector3d ConvertZensavoVectorToRhinoVector(double[] zensavoVector)
        {
            // The array needs at least three entries; extra entries are ignored.
            return new Vector3d(zensavoVector[0], zensavoVector[1], zensavoVector[2]);
        }

        internal static bool GetOverwriteWalls()
        {
            // Reads false when the flag was never stored, like every boolean setting here.
            return RhinoHelper.GetBoolSetting("OverwriteWalls");
        }

        internal static void SetOverwriteWalls(bool overwriteWalls)
        {
            // Persisted at once, because SetSetting saves after each write.
            RhinoHelper.SetSetting("OverwriteWalls", overwriteWalls);
        }
    }
}
