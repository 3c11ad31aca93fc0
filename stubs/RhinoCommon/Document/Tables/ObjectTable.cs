// Stand-in for Rhino's ObjectTable (the CAD host is not rebuilt): the document's objects with their
// attributes (layer, name, user strings); adding and deleting raise RhinoDoc's static events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        private readonly object _lock = new object();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count { get { lock (_lock) return _objects.Count; } }

        private RhinoObject[] Snapshot() { lock (_lock) return _objects.ToArray(); }

        /// <summary>Adds a copy of the geometry (as Rhino does); attributes default to the current layer.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid && !(geometry is InstanceReferenceGeometry)) return Guid.Empty;
            _doc.Layers.ReportChanges();
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (_doc.Layers.FindIndex(attrs.LayerIndex) == null) attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var obj = RhinoObject.Create(_doc, geometry.Duplicate(), attrs);
            lock (_lock) _objects.Add(obj);
            _doc.RaiseAdd(obj);
            return obj.Id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);

        /// <summary>Places an instance of block number instanceDefinitionIndex with the given transform.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var idef = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (idef == null || idef.IsDeleted) return Guid.Empty;
            return Add(new InstanceReferenceGeometry(idef.Id, instanceXform), attributes);
        }

        public RhinoObject FindId(Guid id) => Snapshot().FirstOrDefault(o => o.Id == id);

        /// <summary>The objects on exactly this layer (not its sub-layers), hidden and locked ones included.</summary>
        public RhinoObject[] FindByLayer(Layer layer)
        {
            if (layer == null) return new RhinoObject[0];
            var index = layer.Index;
            return Snapshot().Where(o => o.Attributes.LayerIndex == index).ToArray();
        }

        public RhinoObject[] FindByObjectType(ObjectType filter) =>
            Snapshot().Where(o => (o.ObjectType & filter) != 0).ToArray();

        /// <summary>Deletes the object (locked or hidden ones too) and raises DeleteRhinoObject.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            // Neither quiet nor ignoreModes is read, so ignoreModes false does not spare locked or
            // hidden objects here as it does in Rhino.
            if (obj == null) return false;
            _doc.Layers.ReportChanges();
            lock (_lock)
                if (!_objects.Remove(obj)) return false;
            obj.IsDeleted = true;
            obj.IsSelected = false;
            _doc.RaiseDelete(obj);
            return true;
        }

        /// <summary>Gives the object new attributes (for example another layer) and raises ModifyObjectAttributes.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = obj.Id;
            _doc.RaiseModifyAttributes(obj, old, obj.Attributes);
            return true;
        }

        public bool Select(Guid objectId)
        {
            var obj = FindId(objectId);
            return obj != null && obj.Select(true) == 1;
        }

        public int UnselectAll()
        {
            var count = 0;
            foreach (var o in Snapshot().Where(o => o.IsSelected)) { o.IsSelected = false; count++; }
            return count;
        }

        /// <summary>
        /// includeLights and includeGrips are not read: every selected object is returned, whereas
        /// Rhino leaves out lights and grips when these are false.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            Snapshot().Where(o => o.IsSelected).ToArray();

        internal void ScaleAll(Transform scale, double factor)
        {
            var inverse = Transform.Scale(Point3d.Origin, 1.0 / factor);
            foreach (var o in Snapshot())
            {
                if (o.Geometry is InstanceReferenceGeometry iref)
                    o.Geometry = new InstanceReferenceGeometry(iref.ParentIdefId, scale * iref.Xform * inverse);
                else
                    o.Geometry.Transform(scale);
            }
        }

        public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)Snapshot()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
