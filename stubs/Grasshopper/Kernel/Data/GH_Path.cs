// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): GH_Path, the address of a branch in a data tree, e.g. {0;2;1}.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] indices;

        public GH_Path(params int[] args) { indices = (args ?? new int[0]).ToArray(); }
        public GH_Path(GH_Path other) : this(other.indices) { }

        /// <summary>A copy of the path's elements.</summary>
        public int[] Indices => indices.ToArray();
        public int Length => indices.Length;
        public int this[int index] => indices[index];

        public GH_Path AppendElement(int element) => new GH_Path(indices.Concat(new[] { element }).ToArray());
        public GH_Path PrependElement(int element) => new GH_Path(new[] { element }.Concat(indices).ToArray());
        /// <summary>The path without its last element.</summary>
        public GH_Path CullElement() => new GH_Path(indices.Take(Math.Max(0, indices.Length - 1)).ToArray());

        /// <summary>Parses "{0;1}" or "0;1".</summary>
        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            if (text == null) return false;
            var parts = text.Trim().TrimStart('{').TrimEnd('}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), out values[i])) return false;
            path = new GH_Path(values);
            return true;
        }

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(indices.Length, other.indices.Length); i++)
                if (indices[i] != other.indices[i]) return indices[i].CompareTo(other.indices[i]);
            return indices.Length.CompareTo(other.indices.Length);
        }

        public bool Equals(GH_Path other) => other is object && indices.SequenceEqual(other.indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => indices.Aggregate(17, (h, i) => h * 31 + i);
        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
        public override string ToString() => "{" + string.Join(";", indices) + "}";
    }
}
