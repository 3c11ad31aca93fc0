/*
 * Reads resources built into the assembly: a bitmap by its full resource name, and the door and
 * window definition tables parsed from bundled JSON. Each call reads and parses the stream again;
 * DoorHelper keeps its own cached copy.
 */
using EvnoLio;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Zensavo
{
    public class EmbeddedResourceHelper
    {
        public static Bitmap GetEmbeddedResource(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has this name, and the
            // Bitmap constructor then rejects the null stream.
            var stream = assembly.GetManifestResourceStream(name);
            return new Bitmap(stream);
        }

        public static Dictionary<string, DoorDefinition> GetDoorDefinitions()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("Zensavo.EmbeddedResources.doorDefinitions.json"))
            using (var reader = new StreamReader(stream))
            {
                // The whole file is read into one string and deserialized into a dictionary keyed
                // by definition ID, with GeometryBaseConverter handling the geometry fields.
                var doorDefinitionsJson = reader.ReadToEnd();

                // Converting the door definition file to a dictionary 
                return JsonConvert.DeserializeObject<Dictionary<string, DoorDefinition>>(doorDefinitionsJson, new GeometryBaseConverter());
            }
        }

        public static Dictionary<string, WindowDefinition> GetWindowDefinitions()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("Zensavo.EmbeddedResources.windowDefinitions.json"))
            using (var reader = new StreamReader(stream))
            {
                var windowDefinitionsJson = reader.ReadToEnd();
                // Follows the same steps as GetDoorDefinitions, for the window definitions
                // resource.
                return JsonConvert.DeserializeObject<Dictionary<string, WindowDefinition>>(windowDefinitionsJson, new GeometryBaseConverter());
            }
        }
    }
}
