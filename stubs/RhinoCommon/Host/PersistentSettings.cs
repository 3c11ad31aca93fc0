// Stand-in for Rhino's PersistentSettings (the CAD host is not rebuilt): a plug-in's named settings,
// kept between runs as Rhino keeps them: one file per plug-in, read when its settings are first used
// and written whenever a setting changes. The folder is the RHINOHOST_SETTINGS environment variable,
// else RhinoHost/settings in the user's application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rhino
{
    public class PersistentSettings
    {
        private readonly Guid _plugInId;
        private string _file;
        private Dictionary<string, object> _values;
        private readonly HashSet<string> _hidden = new HashSet<string>();
        private readonly object _lock = new object();

        internal PersistentSettings(Guid plugInId) { _plugInId = plugInId; }

        /// <summary>The plug-in's file, placed when the settings are first used.</summary>
        private string File => _file ?? (_file = Path.Combine(Environment.GetEnvironmentVariable("RHINOHOST_SETTINGS")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoHost", "settings"), _plugInId + ".xml"));

        /// <summary>The values, read from the plug-in's file on first use (read inside the lock).</summary>
        private Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (!System.IO.File.Exists(File)) return _values;
                foreach (var entry in XDocument.Load(File).Root.Elements("entry"))
                {
                    var key = (string)entry.Attribute("key");
                    _values[key] = (string)entry.Attribute("type") == "bool" ? (object)(bool)entry : entry.Value;
                    if ((bool?)entry.Attribute("hidden") == true) _hidden.Add(key);
                }
                return _values;
            }
        }

        private void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            new XDocument(new XElement("settings", Values.Select(v => new XElement("entry", new XAttribute("key", v.Key),
                new XAttribute("type", v.Value is bool ? "bool" : "string"), _hidden.Contains(v.Key) ? new XAttribute("hidden", true) : null, v.Value)))).Save(File);
        }

        public bool TryGetBool(string key, out bool value)
        {
            lock (_lock)
            {
                if (Values.TryGetValue(key, out var v) && v is bool b) { value = b; return true; }
                value = false;
                return false;
            }
        }

        public bool TryGetString(string key, out string value)
        {
            lock (_lock)
            {
                if (Values.TryGetValue(key, out var v) && v is string s) { value = s; return true; }
                value = null;
                return false;
            }
        }

        public void SetBool(string key, bool value) { lock (_lock) { Values[key] = value; Write(); } }
        /// <summary>A null value is not kept (TryGetString then finds nothing).</summary>
        public void SetString(string key, string value)
        {
            lock (_lock)
            {
                if (value == null) Values.Remove(key); else Values[key] = value;
                Write();
            }
        }
        public void DeleteItem(string key) { lock (_lock) { Values.Remove(key); Write(); } }
        public void HideSettingFromUserInterface(string key) { lock (_lock) { _hidden.Add(key); Write(); } }
    }
}
