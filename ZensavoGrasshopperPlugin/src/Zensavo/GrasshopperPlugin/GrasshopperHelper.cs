using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using EvnoLio;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Zensavo.GrasshopperPlugin
{
    /// <summary>
    /// What the components share. The conversions and the logging hand on to the Zensavo library
    /// (RhinoHelper, GeometryHelper, LogHelper); only what is Grasshopper's own lives here: icons
    /// from this assembly, help text, branch paths built from Zensavo ids, and goo unwrapping.
    /// </summary>
    public static class GrasshopperHelper
    {
        /// <summary>
        /// Reads an image embedded in this assembly (the icons ship with the components, not with
        /// the library). An unknown name gives null, which Grasshopper shows as the default icon.
        /// </summary>
        public static Bitmap GetEmbeddedResource(string name)
        {
            var stream = typeof(GrasshopperHelper).Assembly.GetManifestResourceStream(name);
            return stream == null ? null : new Bitmap(stream);
        }

        /// <summary>The component description followed by the longer help body.</summary>
        public static string BuildHelp(string description, string body)
        {
            if (string.IsNullOrEmpty(body)) return description;
            return description + "<br/><br/>" + body;
        }

        /// <summary>LogHelper.Debug; a failure to write a debug line never stops a component.</summary>
        public static void Debug(string message)
        {
            try
            {
                LogHelper.Debug(message);
            }
            catch
            {
                // Logging is best effort
            }
        }

        public static void WriteError(string message)
        {
            LogHelper.WriteError(message);
        }

        /// <summary>
        /// Turns a filter with * wildcards into an anchored regular expression: "bed*" matches
        /// names starting with bed, "*bed*" names holding bed anywhere. Everything else is literal.
        /// </summary>
        public static string WildCardToRegular(string value)
        {
            return "^" + Regex.Escape(value ?? "").Replace("\\*", ".*") + "$";
        }

        /// <summary>
        /// RhinoHelper.ConvertZensavoGeometryToRhinoGeometries, flattened: a polygon converts to a
        /// list of its rings, which is spread out here so every item is a single geometry. Null in,
        /// null out.
        /// </summary>
        public static List<object> ConvertZensavoGeometryToRhinoGeometries(List<EvnoLio.Geometry.GeometryBase> geometries)
        {
            if (geometries == null) return null;
            var result = new List<object>();
            foreach (var geometry in RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(geometries))
                Flatten(geometry, result);
            return result;
        }

        private static void Flatten(object geometry, List<object> result)
        {
            if (geometry is IList list && !(geometry is Rhino.Geometry.Polyline))
            {
                foreach (var item in list) Flatten(item, result);
            }
            else if (geometry != null)
            {
                result.Add(geometry);
            }
        }

        /// <summary>
        /// The Rhino geometry inside the goo, handed to GeometryHelper.ToZensavoGeometries (curves
        /// become polylines or bezier spans, polycurves are exploded). Null or empty goo gives an
        /// empty list.
        /// </summary>
        public static List<EvnoLio.Geometry.GeometryBase> ToZensavoGeometries(IGH_GeometricGoo goo)
        {
            var rhinoGeometry = ToRhinoGeometry(goo);
            if (rhinoGeometry == null) return new List<EvnoLio.Geometry.GeometryBase>();
            return GeometryHelper.ToZensavoGeometries(rhinoGeometry);
        }

        private static Rhino.Geometry.GeometryBase ToRhinoGeometry(IGH_Goo goo)
        {
            switch (goo?.ScriptVariable())
            {
                case Rhino.Geometry.GeometryBase geometry: return geometry;
                case Point3d point: return new Rhino.Geometry.Point(point);
                case Rhino.Geometry.Polyline polyline: return new PolylineCurve(polyline);
                case Line line: return new LineCurve(line);
                default: return null;
            }
        }

        /// <summary>
        /// The branch path of a Zensavo id under the incoming path: each "-" separated part of the
        /// id gives its digits, so "b1-0-2" under {3} is {3;1;0;2}. A part without digits counts
        /// as 0, so the depth always follows the id.
        /// </summary>
        public static GH_Path GetPathFromId(this string id, int[] indices)
        {
            var path = new List<int>(indices ?? new int[0]);
            if (!string.IsNullOrEmpty(id))
                path.AddRange(id.Split('-').Select(IdPartNumber));
            return new GH_Path(path.ToArray());
        }

        /// <summary>
        /// A key that orders ids part by part as numbers, so "b1-2" comes before "b1-10" and the
        /// stories of a building run from the bottom up.
        /// </summary>
        public static string GetSortIndexFromId(this string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            return string.Join("-", id.Split('-').Select(part => IdPartNumber(part).ToString("D10")));
        }

        private static int IdPartNumber(string part)
        {
            var digits = VariantDataHelper.StripLetters(part);
            return int.TryParse(digits, out var number) ? number : 0;
        }

        /// <summary>The value at a data path as T, or null when the path or its value is missing or of another type.</summary>
        public static T GetVariantValue<T>(this Dictionary<string, VariantData> variantData, string path) where T : class
        {
            if (variantData == null || path == null) return null;
            return variantData.TryGetValue(path, out var data) ? data?.Value as T : null;
        }

        /// <summary>
        /// Reads a saved component whose inputs or outputs were added after the file was written:
        /// the base read runs, and when it fails or leaves parameters out, the ones the component
        /// registers now are kept.
        /// </summary>
        public static bool ReadWithAddedParams(GH_Component component, GH_IReader reader, Func<GH_IReader, bool> baseRead)
        {
            var inputs = component.Params.Input.ToList();
            var outputs = component.Params.Output.ToList();
            bool result;
            try
            {
                result = baseRead(reader);
            }
            catch (Exception e)
            {
                Debug("Reading " + component.Name + " kept its current parameters: " + e.Message);
                result = true;
            }
            RestoreMissing(component.Params.Input, inputs);
            RestoreMissing(component.Params.Output, outputs);
            return result;
        }

        private static void RestoreMissing(List<IGH_Param> current, List<IGH_Param> registered)
        {
            for (int i = 0; i < registered.Count; i++)
            {
                if (current.Any(p => p.Name == registered[i].Name)) continue;
                current.Insert(Math.Min(i, current.Count), registered[i]);
            }
        }

        public static object ConvertZensavoGeometryToRhinoGeometry(this EvnoLio.Geometry.GeometryBase geometry)
        {
            return RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(geometry);
        }

        public static Point3d ConvertZensavoPointToRhinoPoint(this double[] zensavoPoint)
        {
            return RhinoHelper.ConvertZensavoPointToRhinoPoint(zensavoPoint);
        }

        /// <summary>RhinoHelper's conversion; a missing direction gives the zero vector.</summary>
        public static Vector3d ConvertZensavoVectorToRhinoVector(this double[] zensavoVector)
        {
            if (zensavoVector == null) return Vector3d.Zero;
            return RhinoHelper.ConvertZensavoVectorToRhinoVector(zensavoVector);
        }

        public static EvnoLio.Geometry.GeometryBase ToZensavoGeometry(this GH_Mesh mesh)
        {
            if (mesh?.Value == null) return null;
            return GeometryHelper.ToZensavoGeometry(mesh.Value);
        }
    }
}
