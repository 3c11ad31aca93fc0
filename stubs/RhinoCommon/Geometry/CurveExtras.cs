// Stand-in for Curve members RhinoCommon has and Rhino3dm lacks (Rhino's geometry kernel is not
// rebuilt): lengths and region tests computed on the curve's polyline or on dense samples.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

public static class CurveExtras
{
    extension(Curve)
    {
        /// <summary>
        /// The curve minus holes lying wholly inside it: the outer curve and the hole curves, which
        /// together bound the region. Holes apart from it are dropped; a hole crossing it is not
        /// computed (null).
        /// </summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            if (curveA == null || !curveA.IsClosed || !curveA.TryGetPlane(out var plane, Math.Max(tolerance, 1e-6))) return null;
            var outer = CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(curveA), plane));
            var result = new List<Curve> { curveA.DuplicateCurve() };
            foreach (var hole in subtractors ?? Enumerable.Empty<Curve>())
            {
                if (hole == null || !hole.IsClosed) continue;
                var ring = CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(hole), plane));
                if (CurveSampling.RingsCross(outer, ring)) return null;
                if (ring.All(p => CurveSampling.Inside(p, outer))) result.Add(hole.DuplicateCurve());
                else if (outer.All(p => CurveSampling.Inside(p, ring))) return new Curve[0];
            }
            return result.ToArray();
        }

        /// <summary>How two closed curves lie in the plane: apart, crossing, or one inside the other.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            var a = CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(curveA), testPlane));
            var b = CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(curveB), testPlane));
            if (CurveSampling.RingsCross(a, b)) return RegionContainment.MutualIntersection;
            if (a.All(p => CurveSampling.Inside(p, b))) return RegionContainment.AInsideB;
            if (b.All(p => CurveSampling.Inside(p, a))) return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        /// <summary>Largest and smallest distance between the curves, measured from dense samples of each to the other's samples.</summary>
        public static bool GetDistancesBetweenCurves(Curve curveA, Curve curveB, double tolerance,
            out double maxDistance, out double maxDistanceParameterA, out double maxDistanceParameterB,
            out double minDistance, out double minDistanceParameterA, out double minDistanceParameterB)
        {
            maxDistance = maxDistanceParameterA = maxDistanceParameterB = 0;
            minDistance = minDistanceParameterA = minDistanceParameterB = double.MaxValue;
            if (curveA == null || curveB == null) return false;
            const int n = 512;
            var pa = CurveSampling.Parameters(curveA, n); var a = pa.Select(curveA.PointAt).ToList();
            var pb = CurveSampling.Parameters(curveB, n); var b = pb.Select(curveB.PointAt).ToList();
            void Scan(List<Point3d> from, List<double> fromT, List<Point3d> to, List<double> toT, bool aToB,
                ref double max, ref double maxA, ref double maxB, ref double min, ref double minA, ref double minB)
            {
                for (var i = 0; i < from.Count; i++)
                {
                    var best = double.MaxValue; var bj = 0;
                    for (var j = 0; j < to.Count; j++) { var d = from[i].DistanceTo(to[j]); if (d < best) { best = d; bj = j; } }
                    var ta = aToB ? fromT[i] : toT[bj]; var tb = aToB ? toT[bj] : fromT[i];
                    if (best > max) { max = best; maxA = ta; maxB = tb; }
                    if (best < min) { min = best; minA = ta; minB = tb; }
                }
            }
            Scan(a, pa, b, pb, true, ref maxDistance, ref maxDistanceParameterA, ref maxDistanceParameterB, ref minDistance, ref minDistanceParameterA, ref minDistanceParameterB);
            Scan(b, pb, a, pa, false, ref maxDistance, ref maxDistanceParameterA, ref maxDistanceParameterB, ref minDistance, ref minDistanceParameterA, ref minDistanceParameterB);
            return true;
        }
    }

    extension(Curve curve)
    {
        /// <summary>Length: exact for polylines and lines, from dense samples otherwise.</summary>
        public double GetLength() => CurveSampling.Length(CurveSampling.Points(curve, 256));

        /// <summary>The point at this fraction of the curve's length.</summary>
        public Point3d PointAtNormalizedLength(double length)
        {
            var pts = CurveSampling.Points(curve, 256);
            var target = Math.Max(0, Math.Min(1, length)) * CurveSampling.Length(pts);
            double run = 0;
            for (var i = 1; i < pts.Count; i++)
            {
                var seg = pts[i - 1].DistanceTo(pts[i]);
                if (run + seg >= target && seg > 0) return pts[i - 1] + (pts[i] - pts[i - 1]) * ((target - run) / seg);
                run += seg;
            }
            return pts[pts.Count - 1];
        }

        /// <summary>A polyline through the curve with segments short enough to stay within tolerance (dense sampling; angle and edge limits are not applied separately).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            if (curve.TryGetPolyline(out Polyline pl)) return new PolylineCurve(pl);
            var len = CurveSampling.Length(CurveSampling.Points(curve, 64));
            var n = (int)Math.Min(4096, Math.Max(8 * Math.Max(1, curve.SpanCount), Math.Ceiling(len / Math.Max(tolerance, 1e-6) / 4)));
            var d = curve.Domain;
            var pts = Enumerable.Range(0, n + 1).Select(i => curve.PointAt(d.ParameterAt((double)i / n))).ToList();
            return new PolylineCurve(pts);
        }
    }

    extension(NurbsCurve curve)
    {
        /// <summary>A non-rational curve of the given degree through pointCount points spaced evenly along the curve (not Rhino's least-squares fit).</summary>
        public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
        {
            if (pointCount < degree + 1 || degree < 1) return null;
            var pts = Enumerable.Range(0, pointCount).Select(i => curve.PointAtNormalizedLength((double)i / (pointCount - 1))).ToList();
            return NurbsCurve.Create(false, degree, pts);
        }
    }
}
