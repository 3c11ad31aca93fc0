using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvnoLio.Geometry
{
    /// <summary>
    /// Base of all serialised geometry. Type is abstract, so each subclass writes its own fixed
    /// "type" value.
    /// </summary>
    public abstract class GeometryBase
    {
        [JsonProperty("type")]
        public abstract string Type { get; }

        // Block-instance grouping metadata. Members of the same source block reference
        // share the same id; omitted from the JSON when null.
        [JsonProperty("blockInstanceId", NullValueHandling = NullValueHandling.Ignore)]
        public string BlockInstanceId;

        [JsonProperty("layerFullPath", NullValueHandling = NullValueHandling.Ignore)]
        public string LayerFullPath;
    }

    /// <summary>
    /// A single block reference (INSERT) with its placement metadata: insertion point,
    /// 4×4 transform and block name.
    /// </summary>
    public class BlockInstance : GeometryBase
    {
        // Where the block was placed, in source units (mm).
        [JsonProperty("blockInsertionPoint")]
        [JsonConverter(typeof(DoubleMetricArrayConverter))]
        public double[] InsertionPoint;

        // 4×4 transform that maps block-local coordinates to project coordinates.
        [JsonProperty("transform")]
        [JsonConverter(typeof(DoubleMetricArrayConverter))]
        public double[] Transform;

        // The block's name as defined in the source file (e.g. "DOOR90L").
        [JsonProperty("blockName")]
        public string BlockName;

        // The block's internal geometries; not part of the serialised JSON.
        [JsonIgnore]
        public List<GeometryBase> BlockInstanceGeometries;

        /// <summary>
        /// This value is what "type" serialises to for block references.
        /// </summary>
        public override string Type => "blockInstance";
    }

    /// <summary>
    /// A reusable block definition (e.g. <c>DOOR90L</c>) holding the geometry shared by
    /// all references to that block.
    /// </summary>
    public class BlockDefinition : GeometryBase
    {
        [JsonProperty("blockName")]
        public string BlockName;

        // The geometry payload of the block definition.
        [JsonProperty("blockGeometries")]
        public List<GeometryBase> BlockGeometries;

        public override string Type => "blockDefinition";
    }

    public class GeometryGroup : GeometryBase
    {
        [JsonProperty("items")]
        public GeometryBase[] items;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("color")]
        public string Color;

        // Block definitions keyed by block name.
        [JsonProperty("blockDefinitions")]
        public Dictionary<string, BlockDefinition> BlockDefinitions;

        // Top-level block references.
        [JsonProperty("blockInstances")]
        public List<BlockInstance> BlockInstances;

        public override string Type => "group";

        /// <summary>
        /// An empty array here means a new group never has null items. The other constructor
        /// accepts whatever array it is given, null included.
        /// </summary>
        public GeometryGroup()
        {
            items = new GeometryBase[] { };
        }
        public GeometryGroup(GeometryBase[] items)
        {
            this.items = items;
        }
        public override bool Equals(object obj)
        {
            GeometryGroup other = obj as GeometryGroup;

            // Equality compares only items, in order. Name, color and the block data are ignored.
            // A null items on this instance throws.
            return other != null && other.items != null && items.SequenceEqual(other.items);

        }

        /// <summary>
        /// The hash uses the number of items, as Equals compares their contents, so two equal
        /// groups have the same hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Type, items?.Length);
    }

    public class Point : GeometryBase
    {
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double x;
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double y;
        [JsonConverter(typeof(DoubleMetricConverter))]
        public double z;
        public override string Type => "point";

        public override bool Equals(object obj)
        {
            Point other = obj as Point;
            // Exact floating-point comparison: 0.1+0.2 and 0.3 count as different points.
            return other != null && x == other.x && y == other.y && z == other.z;

        }

        public override int GetHashCode() => HashCode.Combine(Type, x, y, z);
    }

    public class Line : GeometryBase
    {
        public double[][] points;
        public override string Type => "line";
    }
    public class Mesh : GeometryBase, IEquatable<Mesh>
    {
        [JsonProperty("vertices")]
        [JsonConverter(typeof(DoubleMetric2dArrayConverter))]
        public double[][] vertices;
        public int[][] faces;
        public string[] vertexColors;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public RhinoBrepJson rhinoBrep;

        // Source unit (e.g. "feet", "mm") of the rhinoBrep archive's coordinates.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string rhinoBrepUnitType;

        [JsonProperty("sourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceId;

        public override string Type => "mesh";
        /// <summary>
        /// Compares vertices as sets of points, ignoring order, duplicates, faces and colours. So
        /// [[0,0,0],[0,0,0]] equals [[0,0,0]]. Any non-Mesh, null included, is not equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is Mesh)) return false;
            Point3fEqualityComparer comparer = new Point3fEqualityComparer();
            var otherVertices = ((Mesh)obj).vertices;
            double[][] exceptList1 = vertices.Except(otherVertices, comparer).ToArray();
            double[][] exceptList2 = otherVertices.Except(vertices, comparer).ToArray();
            return exceptList2.Length == 0 && exceptList1.Length == 0;
        }

        /// <summary>
        /// The typed overload compares as Equals(object) does, so the default equality comparer
        /// agrees with it.
        /// </summary>
        public bool Equals(Mesh other)
        {
            return Equals((object)other);

        }

        /// <summary>
        /// A constant hash keeps the hash consistent with the order-insensitive Equals, but every
        /// mesh lands in the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }
    }

    public class RhinoBrepJson
    {
        public string version;
        public string archive3dm;
        public int opennurbs;
        public string data;
    }

    public class BezierCurve : GeometryBase
    {
        [JsonProperty("points")]
        [JsonConverter(typeof(DoubleMetric2dArrayConverter))]
        public double[][] points;

        public override string Type => "bezier_curve";
    }

    /// <summary>
    /// Points are compared element by element. The hash reads indexes 0 to 2, so shorter arrays
    /// throw and extra coordinates are left out of the hash.
    /// </summary>
    class Point3dEqualityComparer : IEqualityComparer<double[]>
    {
        public bool Equals(double[] d1, double[] d2)
        {
            return d1.SequenceEqual(d2);
        }

        public int GetHashCode(double[] d)
        {
            return HashCode.Combine(d[0], d[1], d[2]);
        }
    }
    /// <summary>
    /// Same logic as the 3d comparer, and the same three-element precondition. This is the one
    /// Mesh.Equals uses.
    /// </summary>
    class Point3fEqualityComparer : IEqualityComparer<double[]>
    {
        public bool Equals(double[] f1, double[] f2)
        {
            return f1.SequenceEqual(f2);
        }

        public int GetHashCode(double[] f)
        {
            return HashCode.Combine(f[0], f[1], f[2]);
        }
    }
}
