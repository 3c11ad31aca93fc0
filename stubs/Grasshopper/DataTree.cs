// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): DataTree<T>, the plain tree components fill and pass to SetDataTree.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Grasshopper
{
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public DataTree() { }

        public IList<GH_Path> Paths => branches.Keys;
        public List<List<T>> Branches => branches.Values.ToList();
        public int BranchCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public List<T> AllData() => branches.Values.SelectMany(b => b).ToList();

        public bool PathExists(GH_Path path) => path != null && branches.ContainsKey(path);
        public List<T> Branch(GH_Path path) => branches.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var b)) branches.Add(path, b = new List<T>());
            return b;
        }

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        /// <summary>Adds to the last branch, or to {0} when the tree is empty.</summary>
        public void Add(T data) => Add(data, LastPath());
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, LastPath());
        public void Clear() => branches.Clear();

        private GH_Path LastPath() => branches.Count == 0 ? new GH_Path(0) : branches.Keys[branches.Count - 1];

        public override string ToString() => $"Tree (Branches: {BranchCount}, Items: {DataCount})";
    }
}
