// Stand-in for Rhino's RhinoDoc (the CAD host is not rebuilt): one document with its layer, object,
// block and view tables, units, tolerance, undo brackets and the static document events.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public sealed class RhinoDoc
    {
        private static readonly List<RhinoDoc> openDocs = new List<RhinoDoc>();
        private UnitSystem _units = UnitSystem.Millimeters;
        private uint _undoSerial;

        /// <summary>The one open document. The host sets it; Create sets it too.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;

        private RhinoDoc()
        {
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>
        /// Makes a new document and makes it the active one. With a .3dm file name, the file's
        /// units, tolerance, layers, blocks and objects are read into it (Rhino3dm reads the file).
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            if (!string.IsNullOrEmpty(modelTemplateFileName))
            {
                var file = File3dm.Read(modelTemplateFileName) ?? throw new System.IO.FileNotFoundException("Cannot read 3dm file", modelTemplateFileName);
                doc._units = file.Settings.ModelUnitSystem;
                if (file.Settings.ModelAbsoluteTolerance > 0) doc.ModelAbsoluteTolerance = file.Settings.ModelAbsoluteTolerance;
                doc.Merge(file);
            }
            if (doc.Layers.Count == 0) doc.Layers.Add("Default", System.Drawing.Color.Black);
            lock (openDocs) openDocs.Add(doc);
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Merges a .3dm drawing's layers, blocks and objects into this document, as Rhino's Import does.</summary>
        public bool Import(string filePath)
        {
            var file = File3dm.Read(filePath);
            if (file == null) return false;
            var scale = RhinoMath.UnitScale(file.Settings.ModelUnitSystem, ModelUnitSystem);
            Merge(file, scale);
            Views.Redraw();
            return true;
        }

        private void Merge(File3dm file, double scale = 1.0)
        {
            var xform = Transform.Scale(Point3d.Origin, scale);
            // Layers: keep the tree, reuse a layer that already has the same full path.
            var layerMap = new Dictionary<int, int>();
            var idMap = new Dictionary<Guid, Guid>();
            var pending = file.AllLayers.Where(l => l != null).ToList();
            while (pending.Count > 0)
            {
                var ready = pending.Where(l => l.ParentLayerId == Guid.Empty || idMap.ContainsKey(l.ParentLayerId) || !pending.Any(p => p.Id == l.ParentLayerId)).ToList();
                if (ready.Count == 0) ready = pending.ToList();
                foreach (var src in ready)
                {
                    pending.Remove(src);
                    var parentId = src.ParentLayerId != Guid.Empty && idMap.TryGetValue(src.ParentLayerId, out var p) ? p : Guid.Empty;
                    var parentPath = parentId == Guid.Empty ? null : Layers.FindId(parentId)?.FullPath;
                    var path = parentPath == null ? src.Name : parentPath + "::" + src.Name;
                    var index = Layers.FindByFullPath(path, -1);
                    if (index < 0)
                    {
                        var copy = new Layer();
                        copy.CopyAttributesFrom(src);
                        copy.ParentLayerId = parentId;
                        if (Layers.FindId(src.Id) != null) copy.Id = Guid.NewGuid();
                        index = Layers.Add(copy);
                    }
                    if (index < 0) continue;
                    layerMap[src.Index] = index;
                    idMap[src.Id] = Layers[index].Id;
                }
            }
            int MapLayer(ObjectAttributes a) => layerMap.TryGetValue(a.LayerIndex, out var i) ? i : Layers.CurrentLayerIndex;

            var idefMap = new Dictionary<Guid, int>();
            foreach (var idef in file.AllInstanceDefinitions)
            {
                var members = idef.GetObjectIds().Select(id => file.Objects.FindId(id)).Where(o => o != null).ToList();
                var geometry = members.Select(o => { var g = o.Geometry.Duplicate(); g.Transform(xform); return g; }).ToList();
                var attrs = members.Select(o => { var a = o.Attributes.Duplicate(); a.LayerIndex = MapLayer(a); return a; }).ToList();
                var existing = InstanceDefinitions.Find(idef.Name);
                var index = existing != null ? existing.Index : InstanceDefinitions.Add(idef.Name, idef.Description, Point3d.Origin, geometry, attrs);
                if (index >= 0) idefMap[idef.Id] = index;
            }
            var memberIds = new HashSet<Guid>(file.AllInstanceDefinitions.SelectMany(d => d.GetObjectIds()));
            foreach (var obj in file.Objects)
            {
                if (memberIds.Contains(obj.Id)) continue;
                var attrs = obj.Attributes.Duplicate();
                attrs.LayerIndex = MapLayer(attrs);
                if (obj.Geometry is InstanceReferenceGeometry iref)
                {
                    if (idefMap.TryGetValue(iref.ParentIdefId, out var idefIndex))
                        Objects.AddInstanceObject(idefIndex, xform * iref.Xform * Transform.Scale(Point3d.Origin, 1.0 / scale), attrs);
                    continue;
                }
                var g = obj.Geometry.Duplicate();
                g.Transform(xform);
                Objects.Add(g, attrs);
            }
        }

        /// <summary>
        /// Writes the document to a .3dm file as Rhino's Save does (Rhino3dm writes it): units, tolerance,
        /// layers with their user text, block definitions, and objects with their attributes and user
        /// text. Create and Import read such a file back.
        /// </summary>
        public bool SaveAs(string file3dmPath)
        {
            var file = new File3dm();
            file.Settings.ModelUnitSystem = _units;
            file.Settings.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            var layerMap = new Dictionary<int, int>();
            foreach (var layer in Layers)
            {
                var copy = new Layer();
                copy.CopyAttributesFrom(layer);
                file.AllLayers.Add(copy);
                layerMap[layer.Index] = file.AllLayers.Count - 1;
            }
            ObjectAttributes Attributes(RhinoObject o)
            {
                var a = o.Attributes.Duplicate();
                a.LayerIndex = layerMap.TryGetValue(a.LayerIndex, out var i) ? i : 0;
                return a;
            }

            var idefMap = new Dictionary<Guid, int>();
            foreach (var idef in InstanceDefinitions.Where(d => !d.IsDeleted))
                idefMap[idef.Id] = file.AllInstanceDefinitions.Add(idef.Name, idef.Description ?? "", "", "", Point3d.Origin,
                    idef.GetObjects().Select(o => o.Geometry), idef.GetObjects().Select(Attributes));
            foreach (var obj in Objects)
            {
                if (obj.Geometry is InstanceReferenceGeometry iref)
                {
                    if (idefMap.TryGetValue(iref.ParentIdefId, out var idefIndex)) file.Objects.AddInstanceObject(idefIndex, iref.Xform, Attributes(obj));
                }
                else if (obj.Geometry is TextEntity text) // Rhino3dm's Add takes no text entity
                    file.Objects.AddText(text.PlainText, text.Plane, text.TextHeight, text.Font?.FaceName ?? "Arial", false, false, text.Justification, Attributes(obj));
                else file.Objects.Add(obj.Geometry, Attributes(obj));
            }
            return file.Write(file3dmPath, 7);
        }

        internal static IEnumerable<RhinoDoc> OpenDocuments { get { lock (openDocs) return openDocs.ToArray(); } }

        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        /// <summary>Setting the units does not scale the model (AdjustModelUnitSystem with scale=false).</summary>
        public UnitSystem ModelUnitSystem
        {
            get => _units;
            set => AdjustModelUnitSystem(value, false);
        }

        /// <summary>Changes the model units; with scale=true every object and block member is scaled to keep its real size.</summary>
        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            var old = _units;
            _units = newUnitSystem;
            if (scale && old != newUnitSystem)
            {
                var s = RhinoMath.UnitScale(old, newUnitSystem);
                var xform = Transform.Scale(Point3d.Origin, s);
                Objects.ScaleAll(xform, s);
                InstanceDefinitions.TransformAll(xform);
            }
            if (old != newUnitSystem) DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this));
        }

        /// <summary>
        /// This stub keeps no undo history: BeginUndoRecord only hands out the next number from a
        /// counter, and EndUndoRecord only checks that the number was handed out. In Rhino, by
        /// contrast, the changes made between the two calls can be undone as one step.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++_undoSerial;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= _undoSerial;

        internal void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void RaiseModifyAttributes(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(obj, oldAttributes, newAttributes));
        internal void RaiseLayerEvent(LayerTableEventType type, int index, Layer oldState, Layer newState) =>
            LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState, newState));

        /// <summary>The document holding a layer with this id (the active one first).</summary>
        internal static RhinoDoc FromLayer(Layer layer)
        {
            if (layer == null) return null;
            var id = layer.Id;
            var active = ActiveDoc;
            if (active != null && active.Layers.FindId(id) != null) return active;
            return OpenDocuments.FirstOrDefault(d => d.Layers.FindId(id) != null);
        }
    }
}
