// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): component parameters (IGH_Param) holding volatile data per branch path, with wires.
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_ParamKind { floating, input, output }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        /// <summary>The kind of data the parameter holds: "Text", "Number", "Integer", "Boolean", "Curve", "Geometry", "Plane", "Point", "Brep", "Mesh" or "Generic".</summary>
        string TypeName { get; }
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }

        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        /// <summary>Wires <paramref name="source"/> (an output of another component) into this input.</summary>
        void AddSource(IGH_Param source);
        void RemoveAllSources();

        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        /// <summary>Puts <paramref name="data"/> (raw or goo; converted to this parameter's type) at item <paramref name="index"/> of branch <paramref name="path"/>, padding with nulls.</summary>
        void AddVolatileData(GH_Path path, int index, object data);
        /// <summary>Appends every item to branch <paramref name="path"/> (the branch is created even for an empty list).</summary>
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
        void AddVolatileDataTree(IGH_DataTree tree);
        void ClearData();
        /// <summary>Replaces the volatile data with the sources' data when the parameter is wired; keeps it otherwise.</summary>
        void CollectData();
    }

    public sealed class GH_Param : IGH_Param
    {
        internal delegate bool GooConverter(object data, out IGH_Goo goo);

        private readonly GooConverter convert;
        private readonly GH_Structure<IGH_Goo> data = new GH_Structure<IGH_Goo>();
        private readonly List<IGH_Param> sources = new List<IGH_Param>();
        private readonly List<IGH_Param> recipients = new List<IGH_Param>();

        internal GH_Param(GH_Component owner, GH_ParamKind kind, string typeName, GooConverter converter,
            string name, string nickname, string description, GH_ParamAccess access)
        {
            Owner = owner; Kind = kind; TypeName = typeName; convert = converter;
            Name = name; NickName = nickname; Description = description; Access = access;
        }

        /// <summary>The component the parameter belongs to.</summary>
        public GH_Component Owner { get; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string TypeName { get; }
        public GH_ParamKind Kind { get; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }

        public IList<IGH_Param> Sources => sources;
        public IList<IGH_Param> Recipients => recipients;
        public int SourceCount => sources.Count;

        public void AddSource(IGH_Param source)
        {
            if (source == null || sources.Contains(source)) return;
            sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in sources) s.Recipients.Remove(this);
            sources.Clear();
        }

        public IGH_Structure VolatileData => data;
        internal GH_Structure<IGH_Goo> Data => data;
        public int VolatileDataCount => data.DataCount;

        public void AddVolatileData(GH_Path path, int index, object item)
        {
            var branch = data.EnsurePath(path);
            while (branch.Count <= index) branch.Add(null);
            branch[index] = ConvertOrThrow(item);
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            var branch = data.EnsurePath(path);
            if (list == null) return;
            foreach (var item in list) branch.Add(ConvertOrThrow(item));
        }

        public void AddVolatileDataTree(IGH_Structure tree)
        {
            foreach (var path in tree.Paths) AddVolatileDataList(path, tree.get_Branch(path));
        }

        public void AddVolatileDataTree(IGH_DataTree tree)
        {
            foreach (var path in tree.Paths) AddVolatileDataList(path, tree.Branch(path));
        }

        public void ClearData() => data.Clear();

        public void CollectData()
        {
            if (sources.Count == 0) return;
            data.Clear();
            foreach (var source in sources)
                foreach (var path in source.VolatileData.Paths)
                {
                    var branch = data.EnsurePath(path);
                    foreach (var item in source.VolatileData.get_Branch(path))
                        branch.Add(Convert(item, true));
                }
        }

        /// <summary>Converts to this parameter's goo; on failure records an error on the owner and gives null.</summary>
        internal IGH_Goo Convert(object item, bool report)
        {
            if (convert(item, out var goo)) return goo;
            if (report)
                Owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Data conversion failed from {GH_Convert.ToGoo(item)?.TypeName ?? "null"} to {TypeName} ({NickName})");
            return null;
        }

        private IGH_Goo ConvertOrThrow(object item)
        {
            if (convert(item, out var goo)) return goo;
            throw new ArgumentException($"Cannot convert {item?.GetType().Name} to {TypeName} for parameter '{Name}'");
        }

        public override string ToString() => $"{Name} ({TypeName}, {Access})";
    }
}
