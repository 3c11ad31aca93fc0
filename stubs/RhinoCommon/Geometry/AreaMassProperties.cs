// Stand-in for Rhino's AreaMassProperties (not in Rhino3dm): area and area centroid of a Brep,
// from its faces triangulated with their holes (exact for planar faces).
using System.Linq;

namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        private AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>Null when the Brep has no measurable face.</summary>
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            double area = 0; var sum = Vector3d.Zero;
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
            if (meshes == null) return null;
            foreach (var t in meshes.SelectMany(MeshExtras.Triangles))
            {
                var a = Vector3d.CrossProduct(t.Item2 - t.Item1, t.Item3 - t.Item1).Length / 2;
                area += a;
                sum += (new Vector3d(t.Item1) + new Vector3d(t.Item2) + new Vector3d(t.Item3)) * (a / 3);
            }
            if (area <= 0) return null;
            return new AreaMassProperties(area, new Point3d(sum / area));
        }
    }
}
