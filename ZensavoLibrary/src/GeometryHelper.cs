/*
 * Converts Rhino geometry, colors and transforms into EvnoLio API objects, and moves window and
 * balcony data from world coordinates into a story's local frame. The geometry overloads dispatch
 * on runtime type. Breps, extrusions and SubDs become meshes that also carry a JSON copy of the
 * source object. Curves become polylines where possible and otherwise Bezier spans produced by
 * ToBezier. Block definitions and instances walk their member objects through the same converters
 * and tag each result with its layer path. Story transforms have their translation scaled from
 * millimeters to document units before being inverted for the local-coordinate conversions.
 */
using Newtonsoft.Json;
using Api = EvnoLio;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zensavo
{
    /// <summary>
    /// Holds no state of its own; several members read RhinoDoc.ActiveDoc, UnitHelper or
    /// Api.UnitHandler at call time, so results depend on the open document and its units.
    /// </summary>
    public static class GeometryHelper
    {
        public static string ToZensavoColor(Color rhinoColor)
        {
            // ColorTranslator.ToHtml writes no alpha, so transparency has to be added back
            // separately below.
            var zensavoColorString = ColorTranslator.ToHtml(rhinoColor);
            if (rhinoColor.A != 255)
            {
                var alpha = rhinoColor.A.ToString("X2");
                // The two alpha hex digits go right after the leading character, giving ARGB
                // order: #FF0000 with A = 128 becomes #80FF0000. Opaque colors keep the plain
                // six-digit form.
                zensavoColorString = zensavoColorString.Insert(1, alpha);
            }
            return zensavoColorString;
        }

        /// <summary>
        /// A null or empty string and any string that ColorTranslator.FromHtml rejects both yield
        /// Color.Red; only the rejected case is logged.
        /// </summary>
        public static Color FromZensavoColor(this string color)
        {
            if (string.IsNullOrEmpty(color))
                return Color.Red;

            try
            {
                return ColorTranslator.FromHtml(color);
            }
            catch (Exception ex)
            {
                LogHelper.WriteError($"FromZensavoColor: Invalid color string '{color}': {ex.Message}");
                return Color.Red;
            }
        }


        /// <summary>
        /// Dispatches on the runtime type, and the order of the checks decides which overload runs.
        /// PolylineCurve is tested before the other curve types. A NURBS curve or polycurve that is
        /// not a polyline returns null rather than Bezier spans, and null input also returns null.
        /// Any type not listed logs a warning and then throws NotImplementedException, so callers
        /// must route instance objects elsewhere first.
        /// </summary>
        public static EvnoLio.Geometry.GeometryBase ToZensavoGeometry(Rhino.Geometry.GeometryBase geometryBase)
        {
            if (geometryBase == null)
                return null;

            EvnoLio.Geometry.GeometryBase zensavoGeometry = null;
            if (geometryBase is Rhino.Geometry.Mesh rhinoMesh)
            {
                zensavoGeometry = ToZensavoGeometry(rhinoMesh);
            }
            else if (geometryBase is Rhino.Geometry.Brep brep)
            {
                zensavoGeometry = ToZensavoGeometry(brep);
            }
            else if (geometryBase is Rhino.Geometry.SubD subD)
            {
                zensavoGeometry = ToZensavoGeometry(subD);
            }
            else if (geometryBase is Rhino.Geometry.Extrusion extrusion)
            {
                zensavoGeometry = ToZensavoGeometry(extrusion);
            }
            else if (geometryBase is Rhino.Geometry.PolylineCurve polylineCurve)
            {
                zensavoGeometry = ToZensavoGeometry(polylineCurve);
            }
            else if (geometryBase is Rhino.Geometry.LineCurve lineCurve)
            {
                // A line curve's polyline is simply its two end points.
                lineCurve.TryGetPolyline(out Polyline pl);
                zensavoGeometry = ToZensavoGeometry(pl);
            }
            else if (geometryBase is Rhino.Geometry.NurbsCurve nurbsCurve)
            {
                var success = nurbsCurve.TryGetPolyline(out Polyline pl);

                if (success)
                {
                    zensavoGeometry = ToZensavoGeometry(pl);
                }
            }
            else if (geometryBase is Rhino.Geometry.Point point)
            {
                zensavoGeometry = ToZensavoGeometry(point);
            }
            else if (geometryBase is Rhino.Geometry.PolyCurve polyCurve)
            {
                var success = polyCurve.TryGetPolyline(out Polyline pl);

                if (success)
                    zensavoGeometry = ToZensavoGeometry(pl);
            }

            else
            {
                Api.Logging.CaptureWarning("Unsupported GeometryType " + geometryBase.GetType());
                throw new NotImplementedException();
            }

            return zensavoGeometry;
        }

        /// <summary>
        /// Reads each control vertex as a 3D point, so only Euclidean coordinates reach the output
        /// and no weights are kept.
        /// </summary>
        public static Api.Geometry.BezierCurve ToZensavoGeometry(Rhino.Geometry.BezierCurve rhinoBezierCurve)
        {
            var bezierCurve = new Api.Geometry.BezierCurve
            {
                points = new double[rhinoBezierCurve.ControlVertexCount][]
            };

            for (int i = 0; i < bezierCurve.points.Length; i++)
            {
                bezierCurve.points[i] = ToZensavoGeometry(rhinoBezierCurve.GetControlVertex3d(i));
            }

            return bezierCurve;
        }

        public static double[] ToZensavoGeometry(Point3d rhinoPoint)
        {
            return new double[] { rhinoPoint.X, rhinoPoint.Y, rhinoPoint.Z };
        }

        /// <summary>
        /// Returns null for a null mesh or for one with no vertices or no faces, so callers can
        /// test a single value for "nothing to export". Single-precision vertices are widened to
        /// double arrays [x, y, z].
        /// </summary>
        public static EvnoLio.Geometry.Mesh ToZensavoGeometry(Rhino.Geometry.Mesh rhinoMesh)
        {
            if (rhinoMesh == null || rhinoMesh.Vertices.Count == 0 || rhinoMesh.Faces.Count == 0)
                return null;

            var vertices = rhinoMesh.Vertices.Select(vertex => new double[] { vertex.X, vertex.Y, vertex.Z }).ToArray();
            // A triangle is written with three indices and a quad with four, so face arrays of
            // mixed length can occur in one mesh.
            var faces = rhinoMesh.Faces.Select(face => face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C }).ToArray();

            var zensavoMesh = new EvnoLio.Geometry.Mesh { vertices = vertices, faces = faces };

            // Get Vertex Colors of the Rhino Mesh
            if (rhinoMesh.VertexColors != null && rhinoMesh.VertexColors.Count > 0)
            {
                // Colors are written in vertex order, so index n of vertexColors belongs to vertex
                // n.
                var vertexColors = rhinoMesh.VertexColors.Select(color => ToZensavoColor(color)).ToArray();
                zensavoMesh.vertexColors = vertexColors;
            }

            return zensavoMesh;
        }


        public static Api.Geometry.Mesh ToZensavoGeometry(Rhino.Geometry.SubD rhinoSubD)
        {
            // The SubD is turned into a display mesh at a fixed density of 4.
            var rhinoMesh = Rhino.Geometry.Mesh.CreateFromSubD(rhinoSubD, 4);
            var zensavoMesh = ToZensavoGeometry(rhinoMesh);
            if (zensavoMesh == null)
            {
                LogHelper.WriteError("ToZensavoGeometry: SubD could not be converted to mesh");
                return null;
            }

            var options = new SerializationOptions();
            // The SubD's RhinoCommon JSON is deserialized into RhinoBrepJson and attached together
            // with the current unit name. The JSON is only added once meshing has succeeded.
            var json = rhinoSubD.ToJSON(options);
            var brepJson = JsonConvert.DeserializeObject<Api.Geometry.RhinoBrepJson>(json);
            zensavoMesh.rhinoBrep = brepJson;
            zensavoMesh.rhinoBrepUnitType = Api.UnitHandler.Units.ToString();
            return zensavoMesh;
        }

        /// <summary>
        /// Meshes the brep with FastRenderMesh. Empty or failed meshing logs an error and returns
        /// null; for an invalid brep, Rhino's validity report is logged at debug level first. On
        /// success the brep's own JSON and the unit name are attached, just as for SubDs.
        /// </summary>
        public static Api.Geometry.GeometryBase ToZensavoGeometry(Rhino.Geometry.Brep rhinoBrep)
        {
            // CreateFromBrep returns one mesh per brep face, or null.
            var rhinoMeshes = Rhino.Geometry.Mesh.CreateFromBrep(rhinoBrep, MeshingParameters.FastRenderMesh);

            var rhinoMesh = new Rhino.Geometry.Mesh();

            if (rhinoMeshes == null || rhinoMeshes.Length == 0)
            {
                if (!rhinoBrep.IsValid)
                {
                    rhinoBrep.IsValidWithLog(out string errorMessage);
                    LogHelper.Debug(errorMessage);
                }
                LogHelper.WriteError("ToZensavoGeometry: Brep could not be converted to mesh");
                return null;
            }
            else
            {
                // All faces of the brep are merged into one mesh, so a multi-face brep becomes a
                // single Zensavo mesh.
                rhinoMesh.Append(rhinoMeshes);
            }

            // The merged mesh can still be empty, for example when every face meshed to nothing,
            // and that case is caught here.
            var zensavoMesh = ToZensavoGeometry(rhinoMesh);
            if (zensavoMesh == null)
            {
                LogHelper.WriteError("ToZensavoGeometry: Brep meshing produced empty mesh");
                return null;
            }

            var options = new SerializationOptions();
            var json = rhinoBrep.ToJSON(options);
            var brepJson = JsonConvert.DeserializeObject<Api.Geometry.RhinoBrepJson>(json);
            zensavoMesh.rhinoBrep = brepJson;
            zensavoMesh.rhinoBrepUnitType = Api.UnitHandler.Units.ToString();
            return zensavoMesh;
        }

        /// <summary>
        /// Goes through ToBrep and the brep path, so the attached JSON describes the brep rather
        /// than the extrusion.
        /// </summary>
        public static Api.Geometry.GeometryBase ToZensavoGeometry(Rhino.Geometry.Extrusion rhinoExtrusion)
        {
            var rhinoBrep = rhinoExtrusion.ToBrep();
            if (rhinoBrep == null)
            {
                LogHelper.WriteError("ToZensavoGeometry: Extrusion could not be converted to Brep");
                return null;
            }
            return ToZensavoGeometry(rhinoBrep);
        }

        public static Api.Geometry.GeometryBase ToZensavoGeometry(this Rhino.Geometry.Polyline rhinoPolyline)
        {
            // Each vertex becomes [x, y, z]. A closed polyline keeps its repeated last point.
            var zensavoPolyline = new Api.Geometry.Polyline { points = rhinoPolyline.ToArray().Select(rhPoint => new[] { rhPoint.X, rhPoint.Y, rhPoint.Z }).ToArray() };

            return zensavoPolyline;
        }

        public static Api.Geometry.GeometryBase ToZensavoGeometry(Rhino.Geometry.Point rhinoPoint)
        {
            // Only the location is copied into x, y and z.
            var zensavoPoint = new Api.Geometry.Point() { x = rhinoPoint.Location.X, y = rhinoPoint.Location.Y, z = rhinoPoint.Location.Z };

            return zensavoPoint;
        }

        public static Api.Geometry.GeometryBase ToZensavoGeometry(Rhino.Geometry.PolylineCurve rhinoPolylineCurve)
        {
            return ToZensavoGeometry(rhinoPolylineCurve.ToPolyline());
        }

        public static List<Api.Geometry.GeometryBase> ToZensavoGeometries(RhinoObject rhinoObject)
        {
            // An InstanceObject's geometry would reach the final else branch below and throw
            // there, so callers send instance objects to ToZensavoGeometry(RhinoObject) instead.
            return ToZensavoGeometries(rhinoObject.Geometry);
        }

        /// <summary>
        /// Always returns a list, which is empty for null input. A polycurve is exploded into its
        /// segments and each is converted recursively. Any other curve becomes one polyline if it
        /// is one, or else a series of Bezier spans. Every other type goes through the
        /// single-result dispatcher, and a null result is dropped.
        /// </summary>
        public static List<EvnoLio.Geometry.GeometryBase> ToZensavoGeometries(Rhino.Geometry.GeometryBase geometryBase)
        {
            List<EvnoLio.Geometry.GeometryBase> geo = new List<Api.Geometry.GeometryBase>();
            if (geometryBase == null) return geo;

            if (geometryBase is Rhino.Geometry.PolylineCurve polylineCurve)
            {
                geo.Add(ToZensavoGeometry(polylineCurve));
            }
            else if (geometryBase is Rhino.Geometry.PolyCurve polyCurve)
            {
                // Explode the PolyCurve into its segments and convert each one
                Curve[] explodedCurves = polyCurve.Explode();
                foreach (var explodedCurve in explodedCurves)
                {
                    geo.AddRange(ToZensavoGeometries(explodedCurve));
                }
            }
            else if (geometryBase is Rhino.Geometry.Curve || geometryBase.GetType().IsSubclassOf(typeof(Rhino.Geometry.Curve)))
            {
                var curve = geometryBase as Rhino.Geometry.Curve;
                var success = curve.TryGetPolyline(out Polyline pl);
                if (!success)
                {
                    // Example: an arc is not a polyline, and its NURBS form is rational, so
                    // ToBezier first rebuilds it as a dense curve and then splits it into one
                    // Bezier per span.
                    var segs = curve.ToNurbsCurve().ToBezier();
                    if (segs == null)
                    {
                        // In this case the curve contributes nothing to the list.
                        Api.Logging.CaptureWarning("Could not convert curve to bezier segments: " + curve.GetType());
                    }
                    else
                    {
                        foreach (var segment in segs)
                        {
                            geo.Add(ToZensavoGeometry(segment));
                        }
                    }
                }
                else
                {
                    geo.Add(ToZensavoGeometry(pl));
                }
            }

            else
            {
                var g = ToZensavoGeometry(geometryBase);
                if (g != null) geo.Add(g);
            }

            return geo;
        }

        /// <summary>
        /// Instances become BlockInstance objects holding their converted sub-objects. Everything
        /// else goes through the type dispatcher, which throws for unsupported types.
        /// </summary>
        public static EvnoLio.Geometry.GeometryBase ToZensavoGeometry(Rhino.DocObjects.RhinoObject rhinoObject)
        {
            // Instance: recursive decomposition into sub-objects
            if (rhinoObject is InstanceObject instanceObj)
            {
                return InstanceToZensavoGeometry(instanceObj);
            }

            return ToZensavoGeometry(rhinoObject.Geometry);
        }

        /// <summary>
        /// Builds one BlockDefinition per live, named instance definition, keyed by its name.
        /// Definitions whose names start with the building-position prefix are skipped.
        /// Dictionary.Add throws if two definitions share a name.
        /// </summary>
        public static Dictionary<string, EvnoLio.Geometry.BlockDefinition> GetDefinitions(Rhino.RhinoDoc rhinoDoc)
        {
            Dictionary<string, EvnoLio.Geometry.BlockDefinition> definitions = new Dictionary<string, Api.Geometry.BlockDefinition>();
            foreach (var rhinoDefinition in rhinoDoc.InstanceDefinitions)
            {
                if (rhinoDefinition.IsDeleted || rhinoDefinition.Name == null || rhinoDefinition.Name.StartsWith("Zensavo Building Position"))
                {
                    continue;
                }

                var definition = new Api.Geometry.BlockDefinition
                {
                    BlockName = rhinoDefinition.Name,
                    BlockGeometries = new List<Api.Geometry.GeometryBase>()
                };

                // Starts true, and a single object outside the Zensavo layer tree sets it false.
                var containedInZensavoLayers = true;

                foreach (var rhinoObject in rhinoDefinition.GetObjects())
                {
                    // The layer's full path separates nested layer names with "::", so a prefix
                    // test covers every sublayer.
                    var layerFullPath = rhinoDoc.Layers.FindIndex(rhinoObject.Attributes.LayerIndex).FullPath;
                    // A definition is exported only if every object in it sits under the Zensavo
                    // layer tree. The first object outside that tree discards the whole
                    // definition.
                    if (!layerFullPath.StartsWith(LayerHelper.zensavoLayerName + "::"))
                    {
                        containedInZensavoLayers = false;
                        break;
                    }

                    // Curves go through the list path, so an arc or circle becomes Bezier spans.
                    foreach (var zensavoGeometryBase in rhinoObject is InstanceObject ? new List<Api.Geometry.GeometryBase> { ToZensavoGeometry(rhinoObject) } : ToZensavoGeometries(rhinoObject))
                    {
                        // Null entries come from objects that failed to convert, such as breps
                        // that did not mesh.
                        if (zensavoGeometryBase == null)
                        {
                            continue; // ignore invalid objects
                        }
                        // Every geometry in the definition is tagged with its object's layer path.
                        zensavoGeometryBase.LayerFullPath = layerFullPath;

                        definition.BlockGeometries.Add(zensavoGeometryBase);
                    }
                }
                // When an object falls outside the tree, the loop breaks before the remaining
                // objects are converted, and nothing from that definition is kept.
                if (containedInZensavoLayers) definitions.Add(definition.BlockName, definition);
            }
            return definitions;
        }

        /// <summary>
        /// Converts a Rhino InstanceObject into a BlockInstance that holds the converted
        /// geometry of its sub-objects, each tagged with the instance id and its layer path.
        /// The instance transform is written to BlockInstance.Transform.
        /// </summary>
        public static Api.Geometry.GeometryBase InstanceToZensavoGeometry(InstanceObject instanceObject)
        {
            // A fresh random id is drawn on each call, so converting the same instance twice gives
            // two different BlockInstanceId values.
            var guid = Guid.NewGuid();
            var blockInstance = new Api.Geometry.BlockInstance
            {
                BlockInstanceId = guid.ToString(),
                BlockName = instanceObject.InstanceDefinition.Name,
                Transform = RhinoToZensavoTransform(instanceObject.InstanceXform),
                InsertionPoint = ToZensavoGeometry(instanceObject.InsertionPoint),
                BlockInstanceGeometries = new List<Api.Geometry.GeometryBase>()
            };

            // A nested InstanceObject becomes a nested BlockInstance through the recursion in
            // ToZensavoGeometry(RhinoObject).
            foreach (var rhinoObject in instanceObject.GetSubObjects())
            {
                // Curves go through the list path, as in GetDefinitions.
                foreach (var zensavoGeometryBase in rhinoObject is InstanceObject ? new List<Api.Geometry.GeometryBase> { ToZensavoGeometry(rhinoObject) } : ToZensavoGeometries(rhinoObject))
                {
                    if (zensavoGeometryBase == null)
                    {
                        continue;
                    }

                    // Each converted piece carries the parent's id, so pieces can be matched back
                    // to this BlockInstance.
                    zensavoGeometryBase.BlockInstanceId = guid.ToString();
                    // The layer path is looked up in the active document, not in a document passed
                    // in.
                    zensavoGeometryBase.LayerFullPath = RhinoDoc.ActiveDoc.Layers.FindIndex(rhinoObject.Attributes.LayerIndex).FullPath;

                    blockInstance.BlockInstanceGeometries.Add(zensavoGeometryBase);
                }
            }

            return blockInstance;
        }

        /// <summary>Converts RhinoCommon 4x4 Transform to flat double[16] in row-major order.</summary>
        public static double[] RhinoToZensavoTransform(Transform instanceXform)
        {
            // Example: a pure translation by (10, 20, 30) gives the identity matrix in row-major
            // form, with t[3] = 10, t[7] = 20 and t[11] = 30.
            var t = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // Row-major order: index = row*4 + col. The translation ends up at indices 3,
                    // 7 and 11, matching ZensavoToRhinoTransform.
                    t[row * 4 + col] = instanceXform[row, col];
                }
            }
            return t;
        }

        /// <summary>
        /// Returns null for a null curve, a failed rebuild or a failed Bezier split; otherwise it
        /// returns one BezierCurve per knot span. Rational curves are rebuilt first as
        /// approximations, so the spans may differ from the input by up to the tolerance.
        /// </summary>
        public static BezierCurve[] ToBezier(this NurbsCurve crv)
        {
            if (crv == null) return null;

            if (crv.IsRational)
            {
                // The tolerance is the document's absolute tolerance, or 0.1 if there is no
                // document, but never less than 0.1.
                double tolerance = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.1, 0.1);
                NurbsCurve nc = null;
                // Tries point counts of 4, 8 and then 16 times the original count, keeping the
                // degree. For example, 9 control points gives attempts at 36, 72 and 144. The loop
                // stops at the first rebuild within tolerance; if none gets there, the 16x result
                // is used.
                for (int i = crv.Points.Count * 4; i <= crv.Points.Count * 16; i *= 2)
                {
                    // A failed rebuild ends the search, and the last successful rebuild is kept.
                    var tmp = crv.Rebuild(i, crv.Degree, true); if (tmp == null) break;
                    nc = tmp;
                    if (Curve.GetDistancesBetweenCurves(crv, tmp, tolerance,
                                out var maximumDistance, out _, out _, out _, out _, out _) && maximumDistance <= tolerance)
                        break;
                }
                if (nc == null) return null;
                crv = nc;
            }

            var list = new List<BezierCurve>();
            // Making the curve piecewise Bezier gives each span exactly Order control points, with
            // neighbouring spans sharing an end point.
            if (!crv.MakePiecewiseBezier(true)) return null;

            var points = new Point4d[crv.Order];
            // Each pass steps back one point so that it reuses the previous span's last point.
            // Example with order 4 and 7 points: the first span reads 0 to 3, and i becomes 4. The
            // next pass steps back to 3 and reads 3 to 6, and i becomes 7, which ends the loop.
            for (int i = 1; i < crv.Points.Count;)
            {
                i--;

                // Convert from Euclidean to homogeneous control points
                for (int c = 0; c < crv.Order; c++)
                {
                    var point = crv.Points[i++];
                    var weight = point.Weight;
                    // Point4d holds homogeneous coordinates, so x, y and z are multiplied by the
                    // weight.
                    points[c] = new Point4d(weight * point.Location.X, weight * point.Location.Y, weight * point.Location.Z, weight);
                }

                // Generate a new Bezier span
                list.Add(new BezierCurve(points));
            }

            return list.ToArray();
        }


        /// <summary>
        /// Gives the vector as [x, y, z], the same layout used for points.
        /// </summary>
        public static double[] ToZensavoGeometry(Vector3d direction)
        {
            return new double[] { direction.X, direction.Y, direction.Z };
        }


        public static Transform ZensavoToRhinoTransform(double[] transform)
        {
            // This expects at least 16 values in row-major order. No units are scaled here, unlike
            // ZensavoGlobalTransformToRhino.
            var t = new Transform
            {
                M00 = transform[0],
                M01 = transform[1],
                M02 = transform[2],
                M03 = transform[3],
                M10 = transform[4],
                M11 = transform[5],
                M12 = transform[6],
                M13 = transform[7],
                M20 = transform[8],
                M21 = transform[9],
                M22 = transform[10],
                M23 = transform[11],
                M30 = transform[12],
                M31 = transform[13],
                M32 = transform[14],
                M33 = transform[15]
            };

            return t;
        }

        /// <summary>
        /// Converts a Zensavo global transform matrix to a Rhino Transform,
        /// scaling translation values (indices 3, 7, 11) from millimeters to Rhino document units.
        /// Rotation/scale values (indices 0-2, 4-6, 8-10) and projective row (12-15) are passed through.
        /// </summary>
        public static Transform ZensavoGlobalTransformToRhino(double[] m)
        {
            // This scale is the number of document units in one millimeter. In a meter document it
            // is 0.001, so a translation of 3000 becomes 3.
            double scale = UnitHelper.GetMmValueInRhinoUnits(1.0);
            return new Transform
            {
                M00 = m[0], M01 = m[1], M02 = m[2], M03 = m[3] * scale,
                M10 = m[4], M11 = m[5], M12 = m[6], M13 = m[7] * scale,
                M20 = m[8], M21 = m[9], M22 = m[10], M23 = m[11] * scale,
                M30 = m[12], M31 = m[13], M32 = m[14], M33 = m[15]
            };
        }

        /// <summary>
        /// Transforms window locations from world coordinates to story-local coordinates
        /// using the inverse of the story's global transform. Direction vectors are also
        /// transformed and re-normalized.
        /// Returns the original list unchanged if transform is missing or invalid.
        /// </summary>
        public static List<Api.Window> TransformWindowsToLocalCoords(List<Api.Window> worldWindows, EvnoLio.Story story)
        {
            // Both a missing or wrongly sized transform and a non-invertible one return the input
            // list itself, unchanged. Every window has to supply at least three Location and three
            // Direction values.
            if (story?.GlobalTransform == null || story.GlobalTransform.Length != 16)
                return worldWindows;

            var xform = ZensavoGlobalTransformToRhino(story.GlobalTransform);
            if (!xform.TryGetInverse(out var inverse))
                return worldWindows;

            var result = new List<Api.Window>();
            foreach (var w in worldWindows)
            {
                var pt = new Point3d(w.Location[0], w.Location[1], w.Location[2]);
                var dir = new Vector3d(w.Direction[0], w.Direction[1], w.Direction[2]);

                pt.Transform(inverse);
                // A Vector3d transform leaves out the translation part, so only rotation and scale
                // affect the direction.
                dir.Transform(inverse);
                dir.Unitize();

                // Z is dropped after the transform, which places every window on the story's base
                // plane. DefinitionId, Scale, SillHeight and Height are copied unchanged.
                result.Add(new Api.Window
                {
                    DefinitionId = w.DefinitionId,
                    Location = new double[] { pt.X, pt.Y, 0.0 },  // Z=0 in local coords
                    Direction = new double[] { dir.X, dir.Y, 0.0 },  // horizontal
                    Scale = w.Scale,
                    SillHeight = w.SillHeight,
                    Height = w.Height
                });
            }
            return result;
        }

        /// <summary>
        /// Produces a deterministic 128-bit (string "D"-format) GUID string from
        /// the balcony's polygon rings and parent story GUID. Two identical balconies
        /// in the same story always yield the same id.
        ///
        /// Build a canonical string from all rings (mm, 1 decimal,
        /// comma-separated coords) preceded by storyId, hash with SHA-256, take
        /// first 16 bytes, format as a lowercase GUID string via the
        /// Guid(byte[]) constructor.
        /// </summary>
        public static string DeterministicBalconyId(EvnoLio.Geometry.Polygon polygon, string storyId)
        {
            // A null story id counts as empty. Each ring adds '|', and each point adds its three
            // millimeter values to one decimal followed by ',' and then ';'. For story "s1" with
            // one ring holding the point (1, 2, 3) in a millimeter document, the string is
            // "s1|1.0,2.0,3.0,;".
            var sb = new StringBuilder(storyId ?? "");
            var rings = polygon?.Polylines ?? new EvnoLio.Geometry.Polyline[0];
            foreach (var ring in rings ?? new EvnoLio.Geometry.Polyline[0])
            {
                sb.Append('|');
                foreach (var pt in ring?.points ?? new double[0][])
                {
                    // Points with fewer than three values are left out of the hash.
                    if (pt == null || pt.Length < 3) continue;
                    // ring.points are in Rhino document units; convert to mm before hashing
                    // so the canonical string is stable across meter/mm/cm documents.
                    for (int k = 0; k < 3; k++)
                        sb.Append(UnitHelper.GetRhinoUnitsInMmValue(pt[k]).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                    sb.Append(';');
                }
            }
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            var guidBytes = new byte[16];
            Array.Copy(bytes, guidBytes, 16);
            // The Guid(byte[]) constructor reads its first three fields little-endian, so the text
            // is not the first 32 hex digits of the hash in order.
            var guid = new Guid(guidBytes);
            return guid.ToString();
        }

        /// <summary>
        /// Transforms balcony polygon ring coordinates from world coordinates into the
        /// story-local frame. Each PlanBalcony is preserved 1:1. Returns null if the
        /// transform is missing or invalid.
        /// </summary>
        public static List<EvnoLio.PlanBalcony> TransformBalconiesToLocalCoords(
            List<EvnoLio.PlanBalcony> worldBalconies, EvnoLio.Story story)
        {
            // A null list gives an empty list, but a missing or non-invertible transform gives
            // null. Windows handle that case differently by returning their input.
            if (worldBalconies == null) return new List<EvnoLio.PlanBalcony>();
            if (story?.GlobalTransform == null || story.GlobalTransform.Length != 16)
                return null;

            var xform = ZensavoGlobalTransformToRhino(story.GlobalTransform);
            if (!xform.TryGetInverse(out var inverse))
                return null;

            var result = new List<EvnoLio.PlanBalcony>();
            foreach (var b in worldBalconies)
            {
                // Balconies with no rings are dropped. The first ring is treated as the outer
                // boundary.
                if (b?.Polygon?.Polylines == null || b.Polygon.Polylines.Length == 0)
                    continue;
                var outer = TransformRingToLocalCoords(b.Polygon.Polylines[0], inverse, /*outerRing=*/ true);
                // If the outer ring fails, the whole balcony is dropped, while a failed inner ring
                // only loses that ring.
                if (outer == null)
                    continue;
                var rings = new List<EvnoLio.Geometry.Polyline> { outer };
                for (int i = 1; i < b.Polygon.Polylines.Length; i++)
                {
                    var inner = TransformRingToLocalCoords(b.Polygon.Polylines[i], inverse, /*outerRing=*/ false);
                    if (inner != null)
                        rings.Add(inner);
                }
                result.Add(new EvnoLio.PlanBalcony
                {
                    Id = b.Id,
                    Polygon = new EvnoLio.Geometry.Polygon(rings.ToArray()),
                    SpaceTypeId = b.SpaceTypeId,
                    ProgramId = b.ProgramId
                });
            }
            return result;
        }

        /// <summary>
        /// Transforms a ring into the story frame and flattens it to z = 0. It returns null when
        /// fewer than three usable points remain, or when fewer than four remain after closing. An
        /// outer ring is made clockwise in the XY plane, while inner rings keep their winding.
        /// </summary>
        private static EvnoLio.Geometry.Polyline TransformRingToLocalCoords(
            EvnoLio.Geometry.Polyline ring, Rhino.Geometry.Transform worldToStory, bool outerRing)
        {
            if (ring?.points == null || ring.points.Length < 3)
                return null;

            var transformed = new List<Point3d>();
            foreach (var pt in ring.points)
            {
                if (pt == null || pt.Length < 3) continue;
                var p = new Point3d(pt[0], pt[1], pt[2]);
                p.Transform(worldToStory);
                transformed.Add(new Point3d(p.X, p.Y, 0.0));
            }
            if (transformed.Count < 3)
                return null;

            var ringPolyline = new Polyline(transformed);
            // An open ring is closed by repeating its first point, so a triangle becomes four
            // points.
            if (!ringPolyline.IsClosed)
                ringPolyline.Add(ringPolyline[0]);
            // This count can only be under four when the input was already closed with three
            // points, meaning just two distinct corners.
            if (ringPolyline.Count < 4)
                return null;

            if (outerRing)
            {
                // Enforce clockwise outer ring
                var closedCurve = ringPolyline.ToPolylineCurve();
                if (closedCurve.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.CounterClockwise)
                    ringPolyline.Reverse();
            }

            return ToZensavoGeometry(ringPolyline) as EvnoLio.Geometry.Polyline;
        }
    }
}
