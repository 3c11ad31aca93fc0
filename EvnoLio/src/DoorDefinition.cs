/*
 * Maps a door type's JSON definition: its identity, whether it may be flipped, rotated or scaled,
 * a width read through DoubleMetricConverter, and two lists of geometry groups for drawings and
 * for bounds.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class DoorDefinition
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isFlippable")]
        public bool IsFlippable { get; set; }

        [JsonProperty("isRotatable")]
        public bool IsRotatable { get; set; }

        [JsonProperty("isScalable")]
        public bool IsScalable { get; set; }

        [JsonProperty("width")]
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double Width { get; set; }

        [JsonProperty("drawings")]
        public List<DoorGeometry> Drawings { get; set; }

        [JsonProperty("bounds")]
        public List<DoorGeometry> Bounds { get; set; }
    }

    /// <summary>
    /// One anchoring value paired with a list of GeometryBase shapes; the same shape serves both
    /// Drawings and Bounds.
    /// </summary>
    public class DoorGeometry
    {
        [JsonProperty("anchoring")]
        public string Anchoring { get; set; }

        [JsonProperty("geometries")]
        public List<GeometryBase> Geometries { get; set; }
    }
}
