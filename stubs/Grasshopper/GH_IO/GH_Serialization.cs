// Stand-in for Grasshopper's GH_IO (hosted in Rhino, not rebuilt): the reader/writer components save their state with, and an in-memory chunk implementing both.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string name, bool value);
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetString(string name, string value);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        bool GetBoolean(string name);
        int GetInt32(string name);
        double GetDouble(string name);
        string GetString(string name);
        /// <summary>Leaves <paramref name="value"/> unchanged and returns false when the item is absent (or of another type).</summary>
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetDouble(string name, ref double value);
        bool TryGetString(string name, ref string value);
        /// <summary>The chunk written with CreateChunk(name, index), or null.</summary>
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>A named set of items and child chunks kept in memory; a host writes a component into one and reads it back.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();
        private readonly Dictionary<(string, int), GH_LooseChunk> chunks = new Dictionary<(string, int), GH_LooseChunk>();

        public GH_LooseChunk(string name) { Name = name; }
        public string Name { get; }
        public int ItemCount => items.Count;
        public int ChunkCount => chunks.Count;

        public void SetBoolean(string name, bool value) => items[name] = value;
        public void SetInt32(string name, int value) => items[name] = value;
        public void SetDouble(string name, double value) => items[name] = value;
        public void SetString(string name, string value) => items[name] = value;

        public GH_IWriter CreateChunk(string name, int index) => chunks[(name, index)] = new GH_LooseChunk(name);

        public bool ItemExists(string name) => items.ContainsKey(name);
        public bool GetBoolean(string name) => (bool)items[name];
        public int GetInt32(string name) => (int)items[name];
        public double GetDouble(string name) => (double)items[name];
        public string GetString(string name) => (string)items[name];

        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);

        private bool TryGet<T>(string name, ref T value)
        {
            if (!items.TryGetValue(name, out var v) || !(v is T t)) return false;
            value = t;
            return true;
        }

        public GH_IReader FindChunk(string name, int index) => chunks.TryGetValue((name, index), out var c) ? c : null;
    }
}
