/*
 * Records and restores per-layer visibility, persistent visibility and expanded state, keyed by
 * "::"-joined full paths. It also tracks sets of layer paths marked in use or persistent.
 * RememberSublayerMetaData stores a layer and all its descendants depth-first.
 * RestoreSublayerMetaData walks the same kind of tree and writes back only the states that were
 * stored for each path. GetVisibleForLayer answers visibility questions from the stored map, and
 * NeitherInUseNorPersistent checks the two path sets together.
 */
using System.Collections.Generic;
using Rhino;

namespace Zensavo
{
    public class RhinoLayerSettings
    {
        readonly Dictionary<string, bool> layerVisibility = new Dictionary<string, bool>();
        readonly Dictionary<string, bool> layerPersistentVisibility = new Dictionary<string, bool>();
        readonly Dictionary<string, bool> layerExpanded = new Dictionary<string, bool>();
        readonly HashSet<string> layersInUse = new HashSet<string>();
        readonly HashSet<string> persistentLayers = new HashSet<string>();

        private static void RememberLayerVisibility(Rhino.DocObjects.Layer layer, Dictionary<string, bool> layerVisibility)
        {
            if (layer == null) return;
            if (layerVisibility.ContainsKey(layer.FullPath)) layerVisibility[layer.FullPath] = layer.IsVisible;
            else layerVisibility.Add(layer.FullPath, layer.IsVisible);
        }

        /// <summary>
        /// Visits the layer, then each child recursively, overwriting any earlier entry for the
        /// same path. A null layer stores nothing.
        /// </summary>
        public void RememberSublayerMetaData(Rhino.DocObjects.Layer layer)
        {
            if (layer == null) return;
            RememberLayerVisibility(layer, layerVisibility);
            RememberPersistentVisibility(layer, layerPersistentVisibility);
            RememberLayerExpanded(layer, layerExpanded);
            var subLayers = layer.GetChildren();
            if (subLayers != null && subLayers.Length > 0)
            {
                foreach (var subLayer in subLayers)
                {
                    RememberSublayerMetaData(subLayer);
                }
            }
        }

        private static void RememberLayerExpanded(Rhino.DocObjects.Layer layer, Dictionary<string, bool> layerExpanded)
        {
            if (layerExpanded.ContainsKey(layer.FullPath))
            {
                layerExpanded[layer.FullPath] = layer.IsExpanded;
            }
            else
            {
                layerExpanded.Add(layer.FullPath, layer.IsExpanded);
            }
        }

        private static void RememberPersistentVisibility(Rhino.DocObjects.Layer layer, Dictionary<string, bool> layerPersistentVisibility)
        {
            if (layerPersistentVisibility == null) return;
            if (layerPersistentVisibility.ContainsKey(layer.FullPath))
            {
                layerPersistentVisibility[layer.FullPath] = layer.GetPersistentVisibility();
            }
            else
            {
                layerPersistentVisibility.Add(layer.FullPath, layer.GetPersistentVisibility());
            }
        }

        /// <summary>
        /// An exact path returns its stored value. Otherwise any stored ancestor makes the layer
        /// count as visible, whatever that ancestor's own value is. For example, with "A" stored as
        /// false, "A::B" returns true. The "::" suffix stops "Ab" from matching "A", and paths with
        /// no stored entry or ancestor return false.
        /// </summary>
        public bool GetVisibleForLayer(string fullLayerPath)
        {
            if (layerVisibility.ContainsKey(fullLayerPath))
                return layerVisibility[fullLayerPath];

            foreach (var visibilityKey in layerVisibility.Keys)
            {
                if (fullLayerPath.StartsWith(visibilityKey + "::"))
                {
                    return true;
                }
            }

            return false;
        }

        public bool GetVisibleForDataPath(string dataPath)
        {
            var fullLayerPath = PipelineHelper.TranslateDataPathToFullLayerPath(dataPath);
            return GetVisibleForLayer(fullLayerPath);
        }

        /// <summary>
        /// Layers without a stored persistent visibility keep their current setting.
        /// </summary>
        private void SetPersistentVisibility(Rhino.DocObjects.Layer subLayer)
        {
            if (layerPersistentVisibility.ContainsKey(subLayer.FullPath))
            {
                subLayer.SetPersistentVisibility(layerPersistentVisibility[subLayer.FullPath]);
            }
        }

        private void RestoreLayerVisibility(Rhino.DocObjects.Layer layer)
        {
            if (layerVisibility.ContainsKey(layer.FullPath)) layer.IsVisible = layerVisibility[layer.FullPath];
            SetPersistentVisibility(layer);
        }

        private void RestoreLayerExpanded(Rhino.DocObjects.Layer layer)
        {
            if (layerExpanded.ContainsKey(layer.FullPath))
                layer.IsExpanded = layerExpanded[layer.FullPath];
        }

        /// <summary>
        /// Unlike RememberSublayerMetaData, this does not guard against a null layer.
        /// </summary>
        public void RestoreSublayerMetaData(Rhino.DocObjects.Layer layer)
        {
            RestoreLayerVisibility(layer);
            RestoreLayerExpanded(layer);
            var subLayers = layer.GetChildren();
            if (subLayers != null && subLayers.Length > 0)
            {
                foreach (var subLayer in subLayers)
                {
                    RestoreSublayerMetaData(subLayer);
                }
            }
        }

        /// <summary>
        /// Leaves expanded states untouched; ClearExpanded clears those separately.
        /// </summary>
        public void ClearVisibility()
        {
            layerVisibility.Clear();
            layerPersistentVisibility.Clear();
        }

        /// <summary>
        /// The first value added for a name is kept and later calls are ignored. The same value is
        /// used as its persistent visibility.
        /// </summary>
        public void AddVisibility(string layerName, bool visible)
        {
            if (layerVisibility.ContainsKey(layerName)) return;
            layerVisibility.Add(layerName, visible);
            layerPersistentVisibility.Add(layerName, visible);
        }

        public void ClearExpanded()
        {
            layerExpanded.Clear();
        }

        /// <summary>
        /// Unlike AddVisibility, a later call replaces the stored value.
        /// </summary>
        public void AddExpanded(string layerName, bool expanded)
        {
            if (!layerExpanded.ContainsKey(layerName))
                layerExpanded.Add(layerName, expanded);
            else
                layerExpanded[layerName] = expanded;
        }

        internal void AddInUse(string fullPath)
        {
            if (!layersInUse.Contains(fullPath))
                layersInUse.Add(fullPath);
        }

        internal void ClearInUse()
        {
            layersInUse.Clear();
        }

        internal bool NeitherInUseNorPersistent(string fullPath)
        {
            if (layersInUse.Contains(fullPath))
                return false;

            if (persistentLayers.Contains(fullPath))
                return false;

            return true;
        }

        /// <summary>
        /// Marks each ancestor persistent too: "A::B::C" adds "A::B::C", then "A::B", then "A".
        /// </summary>
        internal void AddPersistent(string fullPath)
        {
            if (!persistentLayers.Contains(fullPath))
                persistentLayers.Add(fullPath);

            // Potentially we need the parents too
            if (fullPath.Contains("::"))
            {
                var parentFullPath = fullPath.Substring(0, fullPath.LastIndexOf("::"));
                AddPersistent(parentFullPath);
            }
        }
    }
}
