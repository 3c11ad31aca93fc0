// Stand-in helper for geometry Rhino computes natively (not in Rhino3dm): curves turned into point
// lists, plane projection, point-in-polygon and polygon triangulation, shared by the extension members.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

internal static class CurveSampling
{
    /// <summary>Points along the curve: the polyline itself when it is one, else samples per span.</summary>
    public static List<Point3d> Points(Curve curve, int perSpan = 32)
    {
        if (curve.TryGetPolyline(out Polyline pl)) return pl.ToList();
        var spans = Math.Max(1, curve.SpanCount);
        var degree = curve.Degree;
        var n = degree <= 1 ? spans : spans * perSpan;
        var d = curve.Domain;
        var pts = new List<Point3d>(n + 1);
        for (var i = 0; i <= n; i++) pts.Add(curve.PointAt(d.ParameterAt((double)i / n)));
        return pts;
    }

    /// <summary>Curve parameters matching Points(curve) one to one.</summary>
    public static List<double> Parameters(Curve curve, int count)
    {
        var d = curve.Domain;
        return Enumerable.Range(0, count).Select(i => d.ParameterAt(count == 1 ? 0 : (double)i / (count - 1))).ToList();
    }

    public static double Length(IList<Point3d> pts)
    {
        double len = 0;
        for (var i = 1; i < pts.Count; i++) len += pts[i - 1].DistanceTo(pts[i]);
        return len;
    }

    /// <summary>Plane coordinates of the points (x, y) in the given plane.</summary>
    public static List<Point2d> To2d(IEnumerable<Point3d> pts, Plane plane) =>
        pts.Select(p => { plane.ClosestParameter(p, out var s, out var t); return new Point2d(s, t); }).ToList();

    /// <summary>Drops a closing duplicate so a ring is listed once.</summary>
    public static List<Point2d> Ring(List<Point2d> pts)
    {
        var r = pts.ToList();
        while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) < 1e-12) r.RemoveAt(r.Count - 1);
        return r;
    }

    public static double SignedArea(IList<Point2d> ring)
    {
        double a = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) a += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
        return a / 2;
    }

    public static bool Inside(Point2d p, IList<Point2d> ring)
    {
        var inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }

    public static bool SegmentsCross(Point2d a, Point2d b, Point2d c, Point2d d)
    {
        double Cross(Point2d o, Point2d p, Point2d q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var d1 = Cross(c, d, a); var d2 = Cross(c, d, b); var d3 = Cross(a, b, c); var d4 = Cross(a, b, d);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    public static bool RingsCross(IList<Point2d> a, IList<Point2d> b)
    {
        for (int i = 0, j = a.Count - 1; i < a.Count; j = i++)
            for (int k = 0, l = b.Count - 1; k < b.Count; l = k++)
                if (SegmentsCross(a[j], a[i], b[l], b[k])) return true;
        return false;
    }

    /// <summary>
    /// Triangles (as index triples into the returned vertex list) of a polygon with holes: each
    /// hole is bridged to the outer ring at its nearest visible vertex, then ears are clipped.
    /// </summary>
    public static List<int[]> Triangulate(List<Point2d> outer, List<List<Point2d>> holes, out List<Point2d> vertices)
    {
        var poly = outer.ToList();
        if (SignedArea(poly) < 0) poly.Reverse();
        foreach (var hole0 in holes.OrderByDescending(h => h.Max(p => p.X)))
        {
            var hole = hole0.ToList();
            if (SignedArea(hole) > 0) hole.Reverse();
            var hi = hole.IndexOf(hole.OrderByDescending(p => p.X).First());
            var h = hole[hi];
            var best = -1; var bestD = double.MaxValue;
            for (var i = 0; i < poly.Count; i++)
            {
                var dd = poly[i].DistanceTo(h);
                if (dd >= bestD) continue;
                var blocked = false;
                for (int a = 0, b = poly.Count - 1; a < poly.Count && !blocked; b = a++)
                    if (a != i && b != i && SegmentsCross(h, poly[i], poly[b], poly[a])) blocked = true;
                for (int a = 0, b = hole.Count - 1; a < hole.Count && !blocked; b = a++)
                    if (a != hi && b != hi && SegmentsCross(h, poly[i], hole[b], hole[a])) blocked = true;
                if (!blocked) { best = i; bestD = dd; }
            }
            if (best < 0) continue;
            var bridge = new List<Point2d>();
            for (var k = 0; k <= hole.Count; k++) bridge.Add(hole[(hi + k) % hole.Count]);
            bridge.Add(poly[best]);
            poly.InsertRange(best + 1, bridge);
        }
        vertices = poly;
        var idx = Enumerable.Range(0, poly.Count).ToList();
        var tris = new List<int[]>();
        var guard = 0;
        while (idx.Count > 3 && guard++ < 100000)
        {
            var clipped = false;
            for (var i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                Point2d a = poly[ia], b = poly[ib], c = poly[ic];
                var cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                if (cross <= 1e-14) continue;
                var tri = new[] { a, b, c };
                var any = idx.Any(j => j != ia && j != ib && j != ic && poly[j] != a && poly[j] != b && poly[j] != c && Inside(poly[j], tri));
                if (any) continue;
                tris.Add(new[] { ia, ib, ic });
                idx.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) idx.RemoveAt(0);
        }
        if (idx.Count == 3) tris.Add(idx.ToArray());
        return tris;
    }
}
