/*
 * Maps the JSON fields of a window type to properties by their camelCase names, reading and
 * writing width and height through DoubleMetricConverter.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class WindowDefinition
    {
        [JsonProperty("type")] 
        public string Type { get; set; }
        
        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("isScalable")]
        public bool IsScalable { get; set; }
        
        [JsonProperty("width")]
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double Width { get; set; }
        
        [JsonProperty("height")]
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double Height { get; set; }
        
        /// <summary>
        /// Holds the window's drawing geometry, and stays null when the JSON has no drawings field.
        /// </summary>
        [JsonProperty("drawings")]
        public List<WindowGeometry> Drawings { get; set; }
    }
}
