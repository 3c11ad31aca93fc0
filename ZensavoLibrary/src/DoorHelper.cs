/*
 * Turns door transitions from the API into Rhino geometry. Door definitions are parsed from a JSON
 * resource embedded in the assembly and cached in a static dictionary keyed by definition ID.
 * GetDoorGeometry converts each drawing of a definition to Rhino objects and, for a transition,
 * moves them with the 4x4 matrix stored for that drawing's anchoring. CreateDoorPlane builds a
 * placement plane from the location, direction and flip flag, and ClearDoorDefinitions empties the
 * cache.
 */
using EvnoLio;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Zensavo
{
    public static class DoorHelper
    {
        private static Dictionary<string, DoorDefinition> _doorDefinitions;

        public static Dictionary<string, DoorDefinition> DoorDefinitions
        {
            get
            {
                // The definitions load on first access only; after ClearDoorDefinitions, the next
                // access reads and parses the resource again.
                if (_doorDefinitions == null)
                    _doorDefinitions = EmbeddedResourceHelper.GetDoorDefinitions();
                return _doorDefinitions;
            }
        }

        /// <summary>
        /// The door's width (scaled when the definition is scalable), or false for a transition
        /// with no built-in definition.
        /// </summary>
        public static bool TryGetTransitionWidth(Transition transition, out double width)
        {
            width = 0;
            if (transition?.DefinitionId == null) return false;
            if (!DoorDefinitions.TryGetValue(transition.DefinitionId, out var definition)) return false;

            // A scale of 0 is treated as 1. For a scalable definition 0.9 wide with scale 1.2, the
            // width is 0.9 × 1.2 = 1.08; a definition that is not scalable stays 0.9.
            double scale = transition.Scale == 0 ? 1 : transition.Scale;
            width = definition.IsScalable ? definition.Width * scale : definition.Width;
            return true;
        }

        public static List<object> GetDoorGeometry(Transition transition)
        {
            var geometries = new List<object>();
            // The indexer throws KeyNotFoundException when DefinitionId has no definition;
            // TryGetTransitionWidth is the variant that checks first.
            foreach (var drawing in DoorDefinitions[transition.DefinitionId].Drawings)
            {
                var riObjects = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(drawing.Geometries, true);

                if (riObjects is List<object> item)
                {
                    foreach (object o in item)
                    {
                        var ri = o as GeometryBase;
                        // Polylines are wrapped in a PolylineCurve so they become a GeometryBase
                        // and can be transformed like the other objects.
                        if (ri == null && o is Polyline poly)
                        {
                            ri = new PolylineCurve(poly);
                        }

                        // Rotating and moving the doors to match the direction that is specified in the server
                        if (transition.Transforms != null && transition.Transforms.ContainsKey(drawing.Anchoring))
                        {
                            Transform tran = new Transform();
                            var matrix = transition.Transforms[drawing.Anchoring];
                            // The 16 values fill the matrix row by row, with matrix[4 * r + c]
                            // going to Mrc, so values 3, 7 and 11 are the translation.
                            tran.M00 = matrix[0]; tran.M01 = matrix[1]; tran.M02 = matrix[2]; tran.M03 = matrix[3];
                            tran.M10 = matrix[4]; tran.M11 = matrix[5]; tran.M12 = matrix[6]; tran.M13 = matrix[7];
                            tran.M20 = matrix[8]; tran.M21 = matrix[9]; tran.M22 = matrix[10]; tran.M23 = matrix[11];
                            tran.M30 = matrix[12]; tran.M31 = matrix[13]; tran.M32 = matrix[14]; tran.M33 = matrix[15];
                            ri.Transform(tran);
                        }

                        geometries.Add(ri);
                    }
                }
            }
            return geometries;
        }

        /// <summary>
        /// Drops the cached definitions so the bundled resource is re-read on next use.
        /// </summary>
        internal static void ClearDoorDefinitions()
        {
            _doorDefinitions = null;
        }

        public static Plane CreateDoorPlane(Transition transition)
        {
            Point3d originPoint = ToRhinoPoint(transition.Location);
            Vector3d directionVector = ToRhinoVector(transition.Direction);

            Transform moveXdirection = Transform.Translation(directionVector);
            // Transform.Rotation with a centre point turns about the world Z axis through the
            // origin; flipped transitions turn the other way, which mirrors the plane's Y axis.
            Transform rotation = Transform.Rotation(Math.PI / 2.0, originPoint);
            if (transition.IsFlipped)
                rotation = Transform.Rotation(-Math.PI / 2.0, originPoint);

            Point3d to = new Point3d(originPoint);
            to.Transform(moveXdirection);
            Point3d intermediate = new Point3d(to);
            intermediate.Transform(rotation);
            // The plane is built from the origin, a point on the X axis and a point fixing the Y
            // side. Location (0,0,0) with direction (1,0,0) gives X (1,0,0) and Y (0,1,0), or Y
            // (0,-1,0) when flipped.
            Plane p = new Plane(originPoint, to, intermediate);

            return p;
        }

        private static Point3d ToRhinoPoint(double[] point)
        {
            // Expects at least three values; a shorter array throws IndexOutOfRangeException.
            return new Point3d(point[0], point[1], point[2]);
        }

        private static Vector3d ToRhinoVector(double[] direction)
        {
            return new Vector3d(direction[0], direction[1], direction[2]);
        }

        /// <summary>
        /// Does the same conversion as the transition overload but applies no transform, so the
        /// geometry stays in the definition's own coordinates.
        /// </summary>
        public static List<object> GetDoorGeometry(String definitionId)
        {
            var geometries = new List<object>();
            foreach (var drawing in DoorDefinitions[definitionId].Drawings)
            {
                var riObjects = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(drawing.Geometries, true);

                if (riObjects is List<object> item)
                {
                    foreach (object o in item)
                    {
                        var ri = o as GeometryBase;
                        if (ri == null && o is Polyline poly)
                        {
                            ri = new PolylineCurve(poly);
                        }
                        geometries.Add(ri);
                    }
                }
            }
            return geometries;
        }
    }
}
