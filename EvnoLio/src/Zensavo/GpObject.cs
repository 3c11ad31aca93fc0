/*
 * Shapes a JSON payload of a bounding polygon, a plan template and adjacency segments. Each
 * segment carries its own type string, a line segment, a space type and a program.
 */
using System.Collections.Generic;
using EvnoLio;
using EvnoLio.Geometry;

namespace Zensavo
{
    public class GpObject
    {
        [Newtonsoft.Json.JsonProperty("bounds")]
        public Polygon Bounds { get; set; }

        [Newtonsoft.Json.JsonProperty("planTemplate")]
        public PlanTemplate PlanTemplate { get; set; }

        [Newtonsoft.Json.JsonProperty("adjacencySegments")]
        public List<GPAdjacencySegment> AdjacencySegments { get; set; }
    }

    public class GPAdjacencySegment
    {
        /// <summary>
        /// Unlike AdjacencySegment, this type is read from and written to the JSON as set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("lineSegment")]
        public LineSegment LineSegment { get; set; }

        [Newtonsoft.Json.JsonProperty("spaceType")]
        public SpaceType SpaceType { get; set; }

        [Newtonsoft.Json.JsonProperty("program")]
        public Program Program { get; set; }
    }
}
