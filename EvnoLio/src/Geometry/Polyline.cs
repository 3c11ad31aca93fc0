/*
 * Holds a serializable polyline whose points pass through a custom JSON converter. Two polylines
 * are equal when each contains all of the other's points, ignoring order and repeats.
 */
using System.Linq;
using Newtonsoft.Json;

namespace EvnoLio.Geometry
{
    public class Polyline : GeometryBase
    {
        public override string Type => "polyline";

        [JsonProperty("points")]
        [JsonConverter(typeof(DoubleMetric2dArrayConverter))]
        public double[][] points;

        public Polyline()
        {
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Polyline poly)) return false;
            var comparer = new Point3dEqualityComparer();
            var first = this.points ?? new double[0][];
            var second = poly.points ?? new double[0][];
            // Points are matched with Point3dEqualityComparer, not by array reference. A null
            // points array counts as empty, so two polylines with no points are equal.
            var remaining = first.Except(second, comparer).ToArray();
            var remainingOther = second.Except(first, comparer).ToArray();
            if (remaining.Length == 0 && remainingOther.Length == 0)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return -1;
        }
    }
}
