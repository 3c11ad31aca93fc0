using System;
using System.Collections.Generic;
using EvnoLio;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;

namespace Zensavo
{
    public static class PipelineHelper
    {
        /// <summary>
        /// Lists the geometry types each pipeline data kind accepts; mesh and brep arrays take the
        /// same four types.
        /// </summary>
        public static readonly Dictionary<string, Type[]> VARIANT_DATA_TYPE_MAPPING = new Dictionary<string, Type[]>
            {
                {"array<brep>", new Type[]{typeof(Brep), typeof(Extrusion), typeof(Mesh), typeof(SubD)}},
                {"array<mesh>", new Type[]{typeof(Brep), typeof(Extrusion), typeof(Mesh), typeof(SubD)}},
                {"array<polyline>", new Type[]{typeof(PolylineCurve), typeof(LineCurve), typeof(NurbsCurve)}},
                {"polyline", new Type[]{typeof(PolylineCurve), typeof(LineCurve), typeof(NurbsCurve)}}, // Kept for backwards compatibility
                {"array<point>", new Type[]{typeof(Point)}},
                {"array<geometry>", new Type[]{typeof(Mesh), typeof(PolylineCurve), typeof(LineCurve), typeof(NurbsCurve), typeof(Point)}},
                {"context", new Type[]{typeof(Brep), typeof(Extrusion), typeof(Mesh), typeof(InstanceReferenceGeometry), typeof(PolylineCurve), typeof(LineCurve), typeof(SubD)}}
            };

        public static string FindTypeForDataPath(string dataPath)
        {
            // Returns null for data paths that have no known type, so callers must check for null.
            if (Pipeline.DATA_PATH_TYPE.ContainsKey(dataPath))
                return Pipeline.DATA_PATH_TYPE[dataPath];
            else
                return null;
        }

        /// <summary>
        /// Converts a single segment from the data path to the corresponding one for Rhino layer paths.
        /// For example, "extrusion" gets turned into "breps" to accommodate for the fact that Extrusions
        /// are stored within the Breps layer.
        /// </summary>
        public static string GetLayerPathSegment(string dataPathSegment)
        {
            // Segments without a mapping pass through unchanged.
            return Pipeline.DATA_LAYER_PATH_MAPPING.TryGetValue(dataPathSegment, out var layerSegment) ? layerSegment : dataPathSegment;
        }

        /// <summary>
        /// Translates a data path ("array<polyline>/context") to a full Rhino layer path ("Zensavo::curves::contexts").
        /// Removes the data type before "/" and the "::" before are added afterwards
        /// </summary>
        public static string TranslateDataPathToFullLayerPath(string dataPath)
        {
            string sublayerPath = TranslateDataPathToSubLayerPath(dataPath);
            // Example: "array<polyline>/context" becomes "curves/contexts", then
            // "Zensavo::curves::contexts".
            return "Zensavo::" + sublayerPath.Replace("/", "::");
        }


        /// <summary>
        /// Translates a data path ("array<polyline>/context") to a sublayer path ("curves/contexts").
        /// Removes the data type before "/" and makes sure that the translation from data path segments to layer
        /// segments happens (e.g. turns "extrusion" into "breps" since the Breps layer is responsible for 
        /// holding extrusions as well).
        /// </summary>
        public static string TranslateDataPathToSubLayerPath(string dataPath)
        {
            // The filtered path is expected to have the data type prefix removed before it is
            // split.
            dataPath = Pipeline.FilterInputOutputPath(dataPath);
            string[] segments = dataPath.Split('/'); // e.g. "array<polyline>/context" -> [ "array<polyline>", "context" ]

            // Translate each part of the path (e.g. "extrusions" should be turned into "breps" since extrusions are
            // stored as Breps in Rhino)
            if (segments.Length >= 1)
            {
                segments[0] = GetLayerPathSegment(segments[0]);
            }
            // Only the first two segments are translated; any deeper segments are kept as they
            // are.
            if (segments.Length >= 2)
            {
                segments[1] = GetLayerPathSegment(segments[1]);
            }

            // Joined with "/" again, so the full-path method can swap every "/" for the "::" layer
            // separator.
            string subPath = string.Join("/", segments); // [ "curves", "contexts" ] -> "curves/contexts"
            return subPath;
        }
    }
}
