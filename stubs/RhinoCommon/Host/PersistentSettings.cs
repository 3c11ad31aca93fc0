// Stand-in for Rhino's PersistentSettings (the CAD host is not rebuilt): a plug-in's named settings,
// kept in memory for the life of the process.
using System.Collections.Generic;

namespace Rhino
{
    public class PersistentSettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _hidden = new HashSet<string>();

        public bool TryGetBool(string key, out bool value)
        {
            lock (_values)
            {
                if (_values.TryGetValue(key, out var v) && v is bool b) { value = b; return true; }
                value = false;
                return false;
            }
        }

        public bool TryGetString(string key, out string value)
        {
            lock (_values)
            {
                if (_values.TryGetValue(key, out var v) && v is string s) { value = s; return true; }
                value = null;
                return false;
            }
        }

        public void SetBool(string key, bool value) { lock (_values) _values[key] = value; }
        public void SetString(string key, string value) { lock (_values) _values[key] = value; }
        public void DeleteItem(string key) { lock (_values) _values.Remove(key); }
        public void HideSettingFromUserInterface(string key) { lock (_values) _hidden.Add(key); }
    }
}
