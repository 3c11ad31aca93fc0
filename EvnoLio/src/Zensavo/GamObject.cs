/*
 * Shapes the JSON for a circulation polygon, wall geometry, adjacency segments, apartment sizes,
 * apartment mix ratios and a solver name. Json.NET maps them by the names in the attributes.
 */
using System.Collections.Generic;
using EvnoLio;
using EvnoLio.Geometry;
using Newtonsoft.Json;

namespace Zensavo
{
    public class GamObject
    {
        [Newtonsoft.Json.JsonProperty("circulationPolygon")]
        public Polygon CirculationPolygon { get; set; }

        [Newtonsoft.Json.JsonProperty("wallPolylines")]
        public List<GeometryBase> WallPolylines { get; set; }

        [Newtonsoft.Json.JsonProperty("adjacencySegments")]
        public List<AdjacencySegment> AdjacencySegments { get; set; }

        [Newtonsoft.Json.JsonProperty("apartmentSizes")]
        public List<int> ApartmentSizes { get; set; }

        [Newtonsoft.Json.JsonProperty("apartmentMixConfig")]
        public List<ApartmentMixConfig> ApartmentRatios { get; set; }

        [Newtonsoft.Json.JsonProperty("solverType")]
        public string SolverType { get; set; }


        public GamObject()
        {
        }
    }

    public class ApartmentMixConfig
    {
        [Newtonsoft.Json.JsonProperty("area")]
        public int ApartmentSize { get; set; }

        [Newtonsoft.Json.JsonProperty("ratio")]
        public double Ratio { get; set; }

        /// <summary>
        /// With no parameterless constructor, Json.NET builds each entry through this one, matching
        /// the JSON keys area and ratio to the parameters by name.
        /// </summary>
        public ApartmentMixConfig(int area, double ratio)
        {
            ApartmentSize = area;
            Ratio = ratio;
        }
    }
    public class AdjacencySegment
    {
        /// <summary>
        /// This property is get-only, so the fixed value is written on output and any incoming type
        /// value is ignored on reading.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type")] 
        public string Type => "adjacency_segment";

        [Newtonsoft.Json.JsonProperty("segment")]
        public LineSegment Segment { get; set; }

        [Newtonsoft.Json.JsonProperty("adjacency")]
        public AdjacencyType Adjacency { get; set; }

        public AdjacencySegment()
        {
        }
    }

    public class AdjacencyType
    {
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Json.NET reads this class through this constructor, whose type parameter matches the
        /// JSON key.
        /// </summary>
        public AdjacencyType(string type)
        {
            Type = type;
        }
    }
}
