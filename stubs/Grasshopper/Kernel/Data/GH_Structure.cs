// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): GH_Structure<T>, the goo tree a parameter holds (branches sorted by path).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A goo tree seen without its item type (what IGH_Param.VolatileData returns).</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        /// <summary>The branch at <paramref name="path"/>, or null when there is none.</summary>
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>A plain tree handed to SetDataTree (DataTree&lt;T&gt; implements it).</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public IList<GH_Path> Paths => branches.Keys;
        public IList<List<T>> Branches => branches.Values;
        public int PathCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public bool PathExists(GH_Path path) => path != null && branches.ContainsKey(path);
        public GH_Path get_Path(int index) => branches.Keys[index];

        /// <summary>The branch list itself (a List&lt;T&gt;), or null when the path is absent.</summary>
        public IList get_Branch(GH_Path path) => path != null && branches.TryGetValue(path, out var b) ? b : null;
        public IList get_Branch(int index) => branches.Values[index];
        public T get_DataItem(GH_Path path, int index) => branches[path][index];

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var b)) branches.Add(path, b = new List<T>());
            return b;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

        public void Clear() => branches.Clear();

        /// <summary>One line per branch: "{0;1} (2): a | b".</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var kv in branches)
                sb.Append(kv.Key).Append(" (").Append(kv.Value.Count).Append("): ")
                  .AppendLine(string.Join(" | ", kv.Value.Select(g => g == null ? "<null>" : g.ToString())));
            return sb.ToString().TrimEnd();
        }
    }
}
