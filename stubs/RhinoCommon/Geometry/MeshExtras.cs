// Stand-in for Mesh members RhinoCommon has and Rhino3dm lacks (Rhino's mesher is not rebuilt):
// planar Brep faces triangulated with their holes, SubD control-net meshes, unwelding, inside test.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

public static class MeshExtras
{
    extension(Mesh)
    {
        /// <summary>
        /// One mesh per face: planar faces are triangulated with their inner loops; a curved face is
        /// meshed from its loop outline when that lies in a plane, else skipped. Null when nothing could be meshed.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var meshes = new List<Mesh>();
            for (var f = 0; f < brep.Faces.Count; f++)
            {
                var m = FaceMesh(brep, f);
                if (m != null && m.Faces.Count > 0) meshes.Add(m);
            }
            return meshes.Count == 0 ? null : meshes.ToArray();
        }

        /// <summary>The SubD's control net as a mesh (Rhino3dm cannot evaluate the limit surface); density is not used.</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd == null ? null : Mesh.CreateFromSubDControlNet(subd);
    }

    extension(Mesh mesh)
    {
        /// <summary>Gives every face its own vertices (any angle: all edges are unwelded), keeping vertex colours.</summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            var result = new Mesh();
            result.Vertices.UseDoublePrecisionVertices = mesh.Vertices.UseDoublePrecisionVertices;
            var hasColors = mesh.VertexColors.Count == mesh.Vertices.Count && mesh.Vertices.Count > 0;
            var colors = new List<System.Drawing.Color>();
            foreach (var face in mesh.Faces)
            {
                var ids = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
                var start = result.Vertices.Count;
                foreach (var id in ids)
                {
                    var p = mesh.Vertices.Point3dAt(id);
                    result.Vertices.Add(p.X, p.Y, p.Z);
                    if (hasColors) colors.Add(mesh.VertexColors[id]);
                }
                if (face.IsQuad) result.Faces.AddFace(start, start + 1, start + 2, start + 3);
                else result.Faces.AddFace(start, start + 1, start + 2);
            }
            if (hasColors) result.VertexColors.SetColors(colors.ToArray());
            result.Normals.ComputeNormals();
            mesh.CopyFrom(result);
        }

        /// <summary>Ray-parity test: a ray from the point crossing the triangles an odd number of times means inside. strictlyIn excludes points within tolerance of the surface.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            var tris = Triangles(mesh).ToList();
            if (tris.Count == 0) return false;
            foreach (var t in tris)
                if (DistanceToTriangle(point, t.Item1, t.Item2, t.Item3) <= tolerance) return !strictlyIn;
            var dir = new Vector3d(0.3137, 0.1719, 0.9338); // an irregular direction, unlikely to graze edges of axis-aligned meshes
            var hits = tris.Count(t => RayHits(point, dir, t.Item1, t.Item2, t.Item3));
            return hits % 2 == 1;
        }
    }

    internal static IEnumerable<Tuple<Point3d, Point3d, Point3d>> Triangles(Mesh mesh)
    {
        foreach (var f in mesh.Faces)
        {
            Point3d a = mesh.Vertices.Point3dAt(f.A), b = mesh.Vertices.Point3dAt(f.B), c = mesh.Vertices.Point3dAt(f.C);
            yield return Tuple.Create(a, b, c);
            if (f.IsQuad) yield return Tuple.Create(a, c, mesh.Vertices.Point3dAt(f.D));
        }
    }

    private static bool RayHits(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
    {
        var e1 = b - a; var e2 = c - a;
        var p = Vector3d.CrossProduct(d, e2);
        var det = e1 * p;
        if (Math.Abs(det) < 1e-15) return false;
        var s = o - a;
        var u = (s * p) / det;
        if (u < 0 || u > 1) return false;
        var q = Vector3d.CrossProduct(s, e1);
        var v = (d * q) / det;
        if (v < 0 || u + v > 1) return false;
        return (e2 * q) / det > 0;
    }

    private static double DistanceToTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        var n = Vector3d.CrossProduct(b - a, c - a);
        if (n.Unitize())
        {
            var dist = (p - a) * n;
            var proj = p - n * dist;
            if (SameSide(proj, a, b, c) && SameSide(proj, b, c, a) && SameSide(proj, c, a, b)) return Math.Abs(dist);
        }
        return Math.Min(new Line(a, b).DistanceTo(p, true), Math.Min(new Line(b, c).DistanceTo(p, true), new Line(c, a).DistanceTo(p, true)));
    }

    private static bool SameSide(Point3d p, Point3d a, Point3d b, Point3d c) =>
        Vector3d.CrossProduct(b - a, p - a) * Vector3d.CrossProduct(b - a, c - a) >= 0;

    /// <summary>Triangulated mesh of face f (in the face plane, or the outer loop's plane; a face with neither is skipped).</summary>
    internal static Mesh FaceMesh(Brep brep, int f)
    {
        var face = brep.Faces[f];
        var loops = Enumerable.Range(0, brep.Loops.Count).Select(i => brep.Loops[i]).Where(l => l.Face.FaceIndex == f).ToList();
        var outerLoop = loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
        if (outerLoop == null) return null;
        var outerCurve = outerLoop.To3dCurve();
        var outer3d = CurveSampling.Points(outerCurve);
        if (!face.TryGetPlane(out var plane, 1e-6) && !outerCurve.TryGetPlane(out plane, 1e-3)) return null;
        var outer = CurveSampling.Ring(CurveSampling.To2d(outer3d, plane));
        var holes = loops.Where(l => l.LoopType == BrepLoopType.Inner)
            .Select(l => CurveSampling.Ring(CurveSampling.To2d(CurveSampling.Points(l.To3dCurve()), plane))).ToList();
        if (outer.Count < 3) return null;
        var tris = CurveSampling.Triangulate(outer, holes, out var verts);
        var mesh = new Mesh();
        mesh.Vertices.UseDoublePrecisionVertices = true;
        foreach (var v in verts) { var p = plane.PointAt(v.X, v.Y); mesh.Vertices.Add(p.X, p.Y, p.Z); }
        // Triangles are counter-clockwise in the plane; flip them when the face normal opposes the plane's.
        var flip = face.OrientationIsReversed;
        foreach (var t in tris)
            if (flip) mesh.Faces.AddFace(t[0], t[2], t[1]); else mesh.Faces.AddFace(t[0], t[1], t[2]);
        mesh.Normals.ComputeNormals();
        return mesh;
    }
}
