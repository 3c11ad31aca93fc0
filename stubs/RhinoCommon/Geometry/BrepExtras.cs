// Stand-in for Brep members RhinoCommon has and Rhino3dm lacks (Rhino's geometry kernel is not
// rebuilt): planar regions from closed curves (holes nested by containment) and prism-minus-prism.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

public static class BrepExtras
{
    extension(Brep)
    {
        /// <summary>
        /// One planar Brep per outer loop: closed planar curves are nested by containment, curves at an
        /// odd depth become holes of the curve that holds them. Null when no curve is closed and planar.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var curves = (inputLoops ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed && c.IsPlanar(Math.Max(tolerance, 1e-6))).ToList();
            if (curves.Count == 0) return null;
            curves[0].TryGetPlane(out var plane, Math.Max(tolerance, 1e-6));
            var rings = curves.Select(c => CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(c), plane))).ToList();
            var parent = new int[curves.Count];
            var depth = new int[curves.Count];
            for (var i = 0; i < curves.Count; i++)
            {
                parent[i] = -1;
                double smallest = double.MaxValue;
                for (var j = 0; j < curves.Count; j++)
                {
                    if (i == j || !Contains(rings[j], rings[i])) continue;
                    depth[i]++;
                    var area = Math.Abs(CurveSampling.SignedArea(rings[j]));
                    if (area < smallest) { smallest = area; parent[i] = j; }
                }
            }
            var result = new List<Brep>();
            for (var i = 0; i < curves.Count; i++)
            {
                if (depth[i] % 2 != 0) continue;
                curves[i].TryGetPlane(out var facePlane, Math.Max(tolerance, 1e-6));
                var brep = Brep.CreateTrimmedPlane(facePlane, curves[i]);
                if (brep == null) continue;
                for (var j = 0; j < curves.Count; j++)
                    if (parent[j] == i && depth[j] % 2 == 1)
                        brep.Loops.AddPlanarFaceLoop(0, BrepLoopType.Inner, new[] { curves[j].DuplicateCurve() });
                result.Add(brep);
            }
            return result.Count == 0 ? null : result.ToArray();
        }

        /// <summary>
        /// Difference of two prisms standing on the same base height with equal heights (the only
        /// case the code uses): a prism inside the first becomes a hole; a prism apart from it leaves
        /// it as it is. Other cases (partial overlap, other solids) are not computed: null.
        /// </summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (!Prism(firstBrep, out var baseA, out var loopsA, out var heightA) || !Prism(secondBrep, out var baseB, out var loopsB, out var heightB)) return null;
            var tol = Math.Max(tolerance, 1e-6);
            if (Math.Abs(baseA - baseB) > tol || Math.Abs(heightA - heightB) > tol) return null;
            var plane = new Plane(new Point3d(0, 0, baseA), Vector3d.ZAxis);
            var ringsA = loopsA.Select(c => CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(c), plane))).ToList();
            var outerB = CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(loopsB[0]), plane));
            if (ringsA.Any(r => CurveSampling.RingsCross(r, outerB))) return null;
            if (!Contains(ringsA[0], outerB)) return Contains(outerB, ringsA[0]) ? new Brep[0] : new[] { firstBrep.DuplicateBrep() };
            if (ringsA.Skip(1).Any(h => Contains(h, outerB))) return new[] { firstBrep.DuplicateBrep() };
            var region = Brep.CreatePlanarBreps(loopsA.Concat(new[] { loopsB[0] }), tol);
            if (region == null || region.Length != 1) return null;
            var axis = new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, heightA));
            var solid = region[0].Faces[0].CreateExtrusion(axis, true);
            return solid == null ? null : new[] { solid };
        }
    }

    extension(Brep brep)
    {
        /// <summary>Merging coplanar faces needs Rhino's kernel; the Brep is left as it is and false is returned.</summary>
        public bool MergeCoplanarFaces(double tolerance) => false;
    }

    /// <summary>True when every point of ring b lies inside ring a and the rings do not cross.</summary>
    internal static bool Contains(List<Point2d> a, List<Point2d> b) =>
        b.All(p => CurveSampling.Inside(p, a)) && !CurveSampling.RingsCross(a, b);

    /// <summary>A solid with a horizontal planar bottom face: its loops (outer first), base Z and height.</summary>
    private static bool Prism(Brep brep, out double baseZ, out List<Curve> loops, out double height)
    {
        loops = null; baseZ = 0; height = 0;
        if (brep == null || !brep.IsSolid) return false;
        var box = brep.GetBoundingBox(true);
        baseZ = box.Min.Z; height = box.Max.Z - box.Min.Z;
        for (var f = 0; f < brep.Faces.Count; f++)
        {
            var face = brep.Faces[f];
            if (!face.TryGetPlane(out var plane, 1e-6) || Math.Abs(Math.Abs(plane.ZAxis.Z) - 1) > 1e-9 || Math.Abs(plane.OriginZ - baseZ) > 1e-6) continue;
            var faceLoops = Enumerable.Range(0, brep.Loops.Count).Select(i => brep.Loops[i]).Where(l => l.Face.FaceIndex == f).ToList();
            loops = faceLoops.OrderBy(l => l.LoopType == BrepLoopType.Outer ? 0 : 1).Select(l => l.To3dCurve()).ToList();
            return loops.Count > 0 && loops.All(c => c != null);
        }
        return false;
    }
}
