// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): conversion between raw values and goo, as parameters and IGH_DataAccess do it.
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        /// <summary>Wraps a raw value in the goo Grasshopper would use for it (goo stays as it is; null stays null).</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case string s: return new GH_String(s);
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case long l: return new GH_Integer((int)l);
                case short sh: return new GH_Integer(sh);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case decimal m: return new GH_Number((double)m);
                case Point3d p: return new GH_Point(p);
                case Point pt: return new GH_Point(pt.Location);
                case Plane pl: return new GH_Plane(pl);
                case Polyline poly: return new GH_Curve(new PolylineCurve(poly));
                case Line line: return new GH_Curve(new LineCurve(line));
                case Curve c: return new GH_Curve(c);
                case Brep brep: return new GH_Brep(brep);
                case Extrusion e: return new GH_Extrusion(e);
                case Surface srf: return new GH_Brep(srf.ToBrep());
                case Mesh mesh: return new GH_Mesh(mesh);
                default: return new GH_ObjectWrapper(data);
            }
        }

        /// <summary>Converts data into goo of type <typeparamref name="TGoo"/>; false when it cannot be converted.</summary>
        internal static bool ToGooOf<TGoo>(object data, out IGH_Goo result) where TGoo : IGH_Goo, new()
        {
            var goo = ToGoo(data);
            if (goo == null || goo is TGoo) { result = goo; return true; }
            var target = new TGoo();
            result = target.CastFrom(goo) ? target : null;
            return result != null;
        }

        internal static bool ToGeometricGoo(object data, out IGH_Goo result)
        {
            result = ToGoo(data);
            if (result is GH_ObjectWrapper w && w.Value != null) result = ToGoo(w.Value);
            return result == null || result is IGH_GeometricGoo;
        }

        /// <summary>Goo → T as GetData does: T may be the goo type itself, or a value the goo converts to.</summary>
        internal static bool TryCast<T>(IGH_Goo goo, out T target)
        {
            target = default;
            if (goo == null) return false;
            if (goo is T direct) { target = direct; return true; }
            if (goo.CastTo(out target)) return true;
            var raw = goo.ScriptVariable();
            if (raw is T rawValue) { target = rawValue; return true; }

            // Goo as target type (e.g. GH_String requested from a number), or a target goo that converts to T.
            var t = typeof(T);
            IGH_Goo via = typeof(IGH_Goo).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null
                ? (IGH_Goo)Activator.CreateInstance(t)
                : t == typeof(double) ? new GH_Number()
                : t == typeof(int) ? new GH_Integer()
                : t == typeof(bool) ? new GH_Boolean()
                : t == typeof(string) ? new GH_String()
                : t == typeof(Curve) || t == typeof(Polyline) ? new GH_Curve()
                : t == typeof(Brep) ? new GH_Brep()
                : t == typeof(Point3d) ? (IGH_Goo)new GH_Point()
                : null;
            if (via == null || !via.CastFrom(goo)) return false;
            if (via is T asGoo) { target = asGoo; return true; }
            return via.CastTo(out target);
        }
    }
}
