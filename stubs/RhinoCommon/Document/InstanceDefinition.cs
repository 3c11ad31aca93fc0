// Stand-in for Rhino's InstanceDefinition (the CAD host is not rebuilt): a named block holding its
// member objects (geometry in block space, with attributes); instances refer to it by id.
using System;
using System.Linq;

namespace Rhino.DocObjects
{
    public class InstanceDefinition
    {
        private readonly RhinoDoc _doc;
        private readonly RhinoObject[] _objects;

        internal InstanceDefinition(RhinoDoc doc, int index, string name, string description, RhinoObject[] objects)
        {
            _doc = doc; Index = index; Name = name; Description = description; _objects = objects;
            Id = Guid.NewGuid();
        }

        public Guid Id { get; }
        public int Index { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects() => _objects.ToArray();
        internal RhinoObject[] Members => _objects;

        /// <summary>The live instances of this block in the document (wheretoLook: 0, 1 and 2 all search the model).</summary>
        public InstanceObject[] GetReferences(int wheretoLook) =>
            _doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToArray();
    }
}
