// Stand-in for Rhino's InstanceDefinitionTable (the CAD host is not rebuilt): the document's block
// definitions; deleted ones stay listed with IsDeleted set, as in Rhino.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
        private readonly object _lock = new object();

        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        private InstanceDefinition[] Snapshot() { lock (_lock) return _defs.ToArray(); }

        public int Count { get { lock (_lock) return _defs.Count; } }

        public InstanceDefinition this[int index] { get { lock (_lock) return index >= 0 && index < _defs.Count ? _defs[index] : null; } }

        /// <summary>The live definition with this name (case-insensitive as Rhino names are), or null.</summary>
        public InstanceDefinition Find(string instanceDefinitionName) =>
            instanceDefinitionName == null ? null : Snapshot().FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition FindId(Guid id) => Snapshot().FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Makes a block from copies of the geometry, moved so that basePoint is the block origin.
        /// Geometry beyond the attribute list gets default attributes. Returns the index, or -1 when
        /// the name is taken or there is no valid geometry.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || geometry == null || Find(name) != null) return -1;
            _doc.Layers.ReportChanges();
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var members = new List<RhinoObject>();
            var i = 0;
            foreach (var g in geometry)
            {
                var a = i < attrs.Count && attrs[i] != null ? attrs[i].Duplicate() : new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
                i++;
                if (g == null) continue;
                var copy = g.Duplicate();
                copy.Transform(toOrigin);
                members.Add(RhinoObject.Create(_doc, copy, a));
            }
            if (members.Count == 0) return -1;
            lock (_lock)
            {
                var def = new InstanceDefinition(_doc, _defs.Count, name, description, members.ToArray());
                _defs.Add(def);
                return def.Index;
            }
        }

        /// <summary>Deletes the definition and its instances.</summary>
        public bool Delete(InstanceDefinition idef) => idef != null && Delete(idef.Index, true, true);

        /// <summary>Deletes a definition; with instances in use it fails unless deleteReferences is true.</summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            var refs = def.GetReferences(0);
            if (refs.Length > 0 && !deleteReferences) return false;
            foreach (var r in refs) _doc.Objects.Delete(r, true, true);
            def.IsDeleted = true;
            return true;
        }

        internal void TransformAll(Transform xform)
        {
            foreach (var d in Snapshot())
                foreach (var o in d.Members)
                    if (o.Geometry is InstanceReferenceGeometry iref)
                        o.Geometry = new InstanceReferenceGeometry(iref.ParentIdefId, xform * iref.Xform * TryInverse(xform));
                    else
                        o.Geometry.Transform(xform);
        }

        private static Transform TryInverse(Transform t) => t.TryGetInverse(out var inverse) ? inverse : Transform.Identity;

        public IEnumerator<InstanceDefinition> GetEnumerator() => ((IEnumerable<InstanceDefinition>)Snapshot()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
