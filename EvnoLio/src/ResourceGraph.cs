/*
 * Plain Newtonsoft.Json data classes for a resource graph and for placed plan objects.
 * ResourceGraph holds lists of Edge and Node records. Each Node carries an Attributes object with
 * a geometry type, a line segment and a position. Transition and PlanObjectInstance describe
 * objects placed with a location and a direction. Several double values go through custom metric
 * converters instead of default number handling, so the converters decide how those numbers map
 * between JSON and C#.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio
{
    public class ResourceGraph
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("edges")]
        public List<Edge> Edges { get; set; }

        [JsonProperty("nodes")]
        public List<Node> Nodes { get; set; }
    }

    public class Edge
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("to")]
        public string To { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        public override string ToString()
        {
            // Example: From "a", To "b" and Type "door" give "from a to b , door"; null parts
            // become empty text.
            return "from " + From + " to " + To + " , " + Type;
        }
    }

    public class Node
    {
        [JsonProperty("resourceId")]
        public string Id { get; set; }

        [JsonProperty("resourceType")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public Attributes Attributes { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("revitRoomName")]
        public string RoomName { get; set; }

        /// <summary>
        /// Both shortcuts read through Attributes, so they need it to be non-null, which it is not
        /// when the JSON had no "attributes" object.
        /// </summary>
        public GeometryType Geometry => Attributes.Geometry;
        public double[] Position => Attributes.Position;

    }

    public class Attributes
	{
        [JsonProperty("geometry")]
        public GeometryType Geometry { get; set; }

        [JsonProperty("lineSegment")]
        public Line LineSegment { get; set; }

        /// <summary>
        /// Position is read and written through DoubleMetricArrayConverter, not as a plain JSON
        /// number array.
        /// </summary>
        [JsonProperty("position")]
        [JsonConverter(typeof(DoubleMetricArrayConverter))]
        public double[] Position { get; set; }
    }

    public class GeometryType
    {
        /// <summary>
        /// Newtonsoft uses this public parameterless constructor when deserializing and then sets
        /// Type and Width from the JSON.
        /// </summary>
        public GeometryType()
        {
        }

        public GeometryType(string type)
        {
            Type = type;
        }

        public GeometryType(string type, double width)
        {
            Type = type;
            Width = width;
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Width goes through DoubleMetricConverter and stays 0 when the JSON has no "width".
        /// </summary>
        [JsonProperty("width")]
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double Width { get; set; }
    }

	public class Transition
	{
        /// <summary>
        /// Each new Transition gets a fresh GUID string as Id and "door" as both DefinitionId and
        /// Type. During deserialization these run first, and any of the three present in the JSON
        /// then replaces them.
        /// </summary>
        public Transition()
        {
            Id = System.Guid.NewGuid().ToString();
            DefinitionId = "door";
            Type = "door";
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("definitionId")]
        public string DefinitionId { get; set; }

        [JsonProperty("isFlipped")]
        public bool IsFlipped { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("storyId")]
        public string StoryId { get; set; }

        [JsonProperty("location")]
        [JsonConverter(typeof(DoubleMetricArrayConverter))]
        public double[] Location { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("frontSidePolygon")]
        public GeometryBase FrontSidePolygon { get; set; }

        [JsonProperty("scale")]
        public double Scale { get; set; }

        /// <summary>
        /// Each value array in Transforms passes through
        /// DoubleArrayMetricStringDictionaryTransforms; the keys stay as strings.
        /// </summary>
        [JsonProperty("transforms")]
        [JsonConverter(typeof(DoubleArrayMetricStringDictionaryTransforms))]
        public Dictionary<string, double[]> Transforms { get; set; }

        public override string ToString()
        {
            // A null DefinitionId adds nothing. Location and Direction must each hold at least two
            // entries. Example: "door", [1,2], [0,1], false, 1 gives "door XY:1, 2 Dir:0, 1
            // isFlipped:False Scale:1".
            var str = "";
            if(DefinitionId != null) str += DefinitionId;
            return $"{str} XY:{Location[0]}, {Location[1]} " +
                $"Dir:{Direction[0]}, {Direction[1]} isFlipped:{IsFlipped} Scale:{Scale}";
        }
    }

    public class PlanObjectInstance
    {
        [JsonProperty("direction")]
        public double[] Direction { get; set; }

        [JsonProperty("isFlipped")]
        public bool IsFlipped { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Location uses the same metric array converter as Transition.Location, but Direction is
        /// left as plain doubles.
        /// </summary>
        [JsonProperty("location")]
        [JsonConverter(typeof(DoubleMetricArrayConverter))]
        public double[] Location { get; set; }

        [JsonProperty("objectType")]
        public string ObjectType { get; set; }

        [JsonProperty("planObjectTemplateId")]
        public string PlanObjectTemplateId { get; set; }

        [JsonProperty("storyId")]
        public string StoryId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("unitId")]
        public string UnitId { get; set; }
    }
}
