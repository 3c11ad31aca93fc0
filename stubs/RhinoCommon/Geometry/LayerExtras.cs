// Stand-in for Layer and HostUtils members RhinoCommon has and Rhino3dm lacks (the CAD host is not
// rebuilt): a layer's children are looked up in the document that holds it.
using System;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;

public static class LayerExtras
{
    extension(Layer layer)
    {
        /// <summary>Direct sub-layers (not deeper ones); null when there are none, as in Rhino.</summary>
        public Layer[] GetChildren()
        {
            var doc = RhinoDoc.FromLayer(layer);
            var children = doc?.Layers.GetChildren(layer);
            return children == null || children.Length == 0 ? null : children;
        }

        /// <summary>True when otherLayer is this layer's parent, grandparent, and so on.</summary>
        public bool IsChildOf(Layer otherLayer)
        {
            if (otherLayer == null) return false;
            var doc = RhinoDoc.FromLayer(layer);
            return doc != null && doc.Layers.IsDescendant(layer, otherLayer);
        }
    }
}

public static class HostUtilsExtras
{
    extension(HostUtils)
    {
        /// <summary>The stand-in host draws with the light scheme.</summary>
        public static bool RunningInDarkMode => false;

        /// <summary>Where the package manager installs plug-ins: ~/.rhino/packages (current user) or the shared folder.</summary>
        public static string AutoInstallPlugInFolder(bool currentUser) =>
            currentUser
                ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".rhino", "packages")
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "rhino", "packages");
    }
}
