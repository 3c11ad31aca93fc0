// Stand-in for Rhino's LayerTable (the CAD host is not rebuilt): the document's layers, kept in a
// Rhino3dm File3dm layer table so that Layer.FullPath, Index and Id behave as in Rhino.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.FileIO;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5,
    }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState)
        {
            Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = newState;
        }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }

    /// <summary>
    /// Layers handed out are live: setting a property on one changes the document's layer, as in
    /// Rhino. Rhino raises LayerTableEvent (Modified) at once; here the change is noticed at the
    /// next change made through the document (an Add or Delete on any table) or at Views.Redraw(),
    /// and then raised with the old and new states.
    /// </summary>
    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly File3dm _model = new File3dm();
        // Copies of each layer as last reported, with the same ids and indices: the "old state".
        private readonly File3dm _reported = new File3dm();
        // Deleted layers stay in the File3dm and are hidden here: removing one from a File3dm makes
        // Rhino3dm drop the parents from the FullPath of the newest layers.
        private readonly HashSet<Guid> _deleted = new HashSet<Guid>();
        private int _current;

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _model.AllLayers.Count;

        public Layer this[int index] => FindIndex(index);

        public Layer FindIndex(int index) { var l = index < 0 ? null : _model.AllLayers.FindIndex(index); return l == null || _deleted.Contains(l.Id) ? null : l; }

        internal Layer FindId(Guid id) => id == Guid.Empty ? null : this.FirstOrDefault(l => l.Id == id);

        public Layer FindName(string layerName) =>
            layerName == null ? null : this.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (layerPath == null) return notFoundReturnValue;
            var layer = this.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return layer?.Index ?? notFoundReturnValue;
        }

        public int CurrentLayerIndex => _current;
        public Layer CurrentLayer => FindIndex(_current);

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            var layer = FindIndex(layerIndex);
            if (layer == null) return false;
            _current = layerIndex;
            return true;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Adds a copy of the layer; returns its index, or -1 when the name is empty or a sibling already has it.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            ReportChanges();
            var parentId = layer.ParentLayerId;
            if (parentId != Guid.Empty && FindId(parentId) == null) return -1;
            if (this.Any(l => l.ParentLayerId == parentId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = new Layer();
            copy.CopyAttributesFrom(layer);
            if (copy.Id == Guid.Empty || FindId(copy.Id) != null) copy.Id = Guid.NewGuid();
            copy.Name = copy.Id.ToString("N"); // Rhino3dm renames a name it still holds for a deleted or renamed layer
            _model.AllLayers.Add(copy);
            var added = FindId(copy.Id);
            if (added == null) return -1;
            var index = added.Index;
            var shadow = new Layer();
            shadow.CopyAttributesFrom(added);
            _reported.AllLayers.Add(shadow);
            added.Name = Reported(index, added.Id).Name = layer.Name;
            _doc.RaiseLayerEvent(LayerTableEventType.Added, index, null, added);
            return index;
        }

        /// <summary>Deletes a layer, its sub-layers and the objects on them. Fails on the current layer (or one of its parents) and while block definitions hold geometry on it.</summary>
        public bool Delete(Layer layer) => Remove(layer);

        /// <summary>Removes a layer for good (with its sub-layers and objects). Fails as Delete does.</summary>
        public bool Purge(Guid layerId, bool quiet) => Remove(FindId(layerId));

        private bool UsedByBlocks(Layer layer) =>
            _doc.InstanceDefinitions.Where(d => !d.IsDeleted).SelectMany(d => d.GetObjects())
                .Any(o => FindIndex(o.Attributes.LayerIndex) is Layer used && (used.Id == layer.Id || IsDescendant(used, layer)));

        private bool Remove(Layer layer)
        {
            if (layer == null) return false;
            ReportChanges();
            layer = FindId(layer.Id);
            if (layer == null) return false;
            var current = CurrentLayer;
            if (current != null && (current.Id == layer.Id || IsDescendant(current, layer)) || UsedByBlocks(layer)) return false;
            foreach (var child in this.Where(l => l.ParentLayerId == layer.Id).ToList())
                Remove(child);
            foreach (var obj in _doc.Objects.FindByLayer(layer))
                _doc.Objects.Delete(obj, true, true);
            var index = layer.Index;
            var oldState = new Layer();
            oldState.CopyAttributesFrom(layer);
            _deleted.Add(layer.Id);
            _doc.RaiseLayerEvent(LayerTableEventType.Deleted, index, oldState, oldState);
            return true;
        }

        internal bool IsDescendant(Layer layer, Layer ancestor)
        {
            var seen = new HashSet<Guid>();
            var parentId = layer.ParentLayerId;
            while (parentId != Guid.Empty && seen.Add(parentId))
            {
                if (parentId == ancestor.Id) return true;
                parentId = FindId(parentId)?.ParentLayerId ?? Guid.Empty;
            }
            return false;
        }

        internal Layer[] GetChildren(Layer layer) => this.Where(l => l.ParentLayerId == layer.Id).ToArray();

        /// <summary>Raises LayerTableEvent (Modified) for every layer whose properties changed since last reported.</summary>
        public void ReportChanges()
        {
            foreach (var layer in this.ToList())
            {
                var old = Reported(layer.Index, layer.Id);
                if (old == null || Same(old, layer)) continue;
                _doc.RaiseLayerEvent(LayerTableEventType.Modified, layer.Index, old, layer);
                old.CopyAttributesFrom(layer);
            }
        }

        private Layer Reported(int index, Guid id)
        {
            var shadow = _reported.AllLayers.FindIndex(index);
            if (shadow != null && shadow.Id == id) return shadow;
            foreach (var l in _reported.AllLayers) if (l != null && l.Id == id) return l;
            return null;
        }

        private static bool Same(Layer a, Layer b) =>
            a.Name == b.Name && a.ParentLayerId == b.ParentLayerId && a.Color.ToArgb() == b.Color.ToArgb()
            && a.IsVisible == b.IsVisible && a.IsLocked == b.IsLocked && a.IsExpanded == b.IsExpanded
            && a.GetPersistentVisibility() == b.GetPersistentVisibility() && a.GetPersistentLocking() == b.GetPersistentLocking();

        public IEnumerator<Layer> GetEnumerator()
        {
            foreach (var l in _model.AllLayers)
                if (l != null && !_deleted.Contains(l.Id)) yield return l;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
