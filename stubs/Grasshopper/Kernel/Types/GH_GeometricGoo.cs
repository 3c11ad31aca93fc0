// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): geometric goo (curve, brep, extrusion, mesh, point, plane) around Rhino3dm geometry.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public virtual BoundingBox Boundingbox => m_value is GeometryBase g ? g.GetBoundingBox(true) : BoundingBox.Empty;
        public virtual IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)Duplicate();
        public override string ToString() => m_value == null ? "<null>" : TypeName;

        protected static TG Copy<TG>(TG geometry) where TG : GeometryBase => (TG)geometry?.Duplicate();
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve curve) : base(curve) { }
        public override string TypeName => "Curve";
        public override IGH_Goo Duplicate() => new GH_Curve(Copy(m_value));

        /// <summary>
        /// Only curves, polylines and lines are accepted in this stub; Grasshopper's GH_Curve also
        /// turns other shapes, such as circles and arcs, into curves.
        /// </summary>
        public override bool CastFrom(object source)
        {
            switch (Raw(source))
            {
                case Curve c: m_value = c; return true;
                case Polyline pl: m_value = new PolylineCurve(pl); return true;
                case Line l: m_value = new LineCurve(l); return true;
                default: return false;
            }
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Polyline) && m_value != null && m_value.TryGetPolyline(out Polyline pl))
            {
                target = (Q)(object)pl;
                return true;
            }
            return base.CastTo(out target);
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep brep) : base(brep) { }
        public override string TypeName => "Brep";
        public override IGH_Goo Duplicate() => new GH_Brep(Copy(m_value));

        public override bool CastFrom(object source)
        {
            switch (Raw(source))
            {
                case Brep b: m_value = b; return true;
                case Extrusion e: m_value = e.ToBrep(true); return m_value != null;
                case Surface s: m_value = s.ToBrep(); return m_value != null;
                default: return false;
            }
        }
    }

    public class GH_Extrusion : GH_GeometricGoo<Extrusion>
    {
        public GH_Extrusion() { }
        public GH_Extrusion(Extrusion extrusion) : base(extrusion) { }
        public override string TypeName => "Extrusion";
        public override IGH_Goo Duplicate() => new GH_Extrusion(Copy(m_value));

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Brep) && m_value != null) { target = (Q)(object)m_value.ToBrep(true); return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override string TypeName => "Mesh";
        public override IGH_Goo Duplicate() => new GH_Mesh(Copy(m_value));
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d point) : base(point) { }
        public override string TypeName => "Point";
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source)
        {
            switch (Raw(source))
            {
                case Point3d p: m_value = p; return true;
                case Point p: m_value = p.Location; return true;
                default: return false;
            }
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane plane) : base(plane) { }
        public override string TypeName => "Plane";
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
        public override string ToString() => $"O({m_value.Origin}) Z({m_value.ZAxis})";
    }
}
