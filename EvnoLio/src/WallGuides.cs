/*
 * Newtonsoft.Json classes for wall guides: guide segments with a geometry type, a payload that
 * pairs story ids with segments, window geometry lists, and an edge graph whose guides are keyed
 * by edge index. Point and vertex coordinates pass through DoubleMetric2dArrayConverter.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class WallGuideSegment {
        // inbound contract
        [JsonProperty("lineSegment")]
        public LineSegment LineSegment { get; set; }

        // inbound contract
        [JsonProperty("geometry")]
        public GeometryType Geometry { get; set; }
	}

    public class LineSegment {

        /// <summary>
        /// With only a getter, output always has "line_segment", and any "type" in the JSON is
        /// ignored on read.
        /// </summary>
        [JsonProperty("type")]
        public string Type => "line_segment";

        // Eg. [[1,1,0],[2,2,0]]
        [JsonProperty("points")]
        [JsonConverter(typeof(DoubleMetric2dArrayConverter))]
        public double[][] Points { get; set; }

		public LineSegment()
		{
            // Creates two empty slots, start and end, for the deserializer or caller to fill; both
            // stay null until set.
            Points = new double[2][];
		}

        public LineSegment(double[] start, double[] end)
        {
            // Points holds start first and end second.
            Points = new double[][] { start, end };
        }
	}

    public class WallGuideSegmentPayload
    {
        [JsonProperty("storyIds")]
        public string[] StoryIds { get; set; }

        [JsonProperty("segments")]
        public WallGuideSegment[] WallGuideSegments { get; set; }
    }

	public class WindowGeometry
	{
		[JsonProperty("anchoring")]
		public string Anchoring { get; set; }

		[JsonProperty("geometries")]
		public List<GeometryBase> Geometries { get; set; }
	}

    /// <summary>
    /// Edge i joins Vertices[Edges[i,0]] and Vertices[Edges[i,1]]; its guide is Guides[i.ToString()].
    /// </summary>
    public class WallGuides
    {
        [JsonProperty("edgeGraph")]
        public EdgeGraph EdgeGraph { get; set; }

        [JsonProperty("guides")]
        public Dictionary<string, WallGuide> Guides { get; set; }
    }

    public class EdgeGraph
    {
        [JsonProperty("vertices")]
        [JsonConverter(typeof(DoubleMetric2dArrayConverter))]
        public double[][] Vertices { get; set; }

        /// <summary>
        /// A rectangular array: each row holds two vertex indices. Example: [[0,1],[1,2]] gives two
        /// edges that share vertex 1.
        /// </summary>
        [JsonProperty("edges")]
        public int[,] Edges { get; set; }
    }

    public class WallGuide
    {
        [JsonProperty("type")]
        public GeometryType Type { get; set; }

        /// <summary>
        /// Source is a plain string; its allowed values are not checked here.
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }
    }
}
