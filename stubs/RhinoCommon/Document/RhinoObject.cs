// Stand-in for Rhino's document objects (the CAD host is not rebuilt): RhinoObject and the
// subclasses the code tests with `is` (CurveObject, BrepObject, PointObject, InstanceObject), and
// the object event arguments. Geometry is the exact Rhino3dm class that was added.
using System;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            Id = Guid.NewGuid();
            Attributes.ObjectId = Id;
        }

        internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            switch (geometry)
            {
                case Curve _: return new CurveObject(doc, geometry, attributes);
                case Brep _: return new BrepObject(doc, geometry, attributes);
                case Point _: return new PointObject(doc, geometry, attributes);
                case InstanceReferenceGeometry _: return new InstanceObject(doc, geometry, attributes);
                default: return new RhinoObject(doc, geometry, attributes);
            }
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public string Name { get => Attributes.Name; set => Attributes.Name = value; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public bool IsDeleted { get; internal set; }
        public bool IsSelected { get; internal set; }

        /// <summary>Selects (on) or unselects the object; returns 1 when it is selected afterwards, 0 otherwise.</summary>
        public int Select(bool on)
        {
            IsSelected = on && !IsDeleted;
            return IsSelected ? 1 : 0;
        }

        /// <summary>Selects the object when one of its parts is selected (the parts themselves are not tracked).</summary>
        public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight) => Select(select);
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a) { }
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a) { }
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a) { }
    }

    /// <summary>A block instance: its geometry is an InstanceReferenceGeometry (definition id and transform).</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a) { }

        private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;

        public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(Reference.ParentIdefId);
        public Transform InstanceXform => Reference.Xform;
        public Point3d InsertionPoint
        {
            get { var p = Point3d.Origin; p.Transform(InstanceXform); return p; }
        }

        /// <summary>Copies of the definition's objects placed in world space by this instance's transform.</summary>
        public RhinoObject[] GetSubObjects()
        {
            var idef = InstanceDefinition;
            if (idef == null) return new RhinoObject[0];
            return idef.GetObjects().Select(o =>
            {
                var g = o.Geometry.Duplicate();
                g.Transform(InstanceXform);
                return Create(Document, g, o.Attributes.Duplicate());
            }).ToArray();
        }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes;
        }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
}
