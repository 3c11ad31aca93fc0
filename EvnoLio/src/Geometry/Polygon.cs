/*
 * Holds a serializable polygon built from polylines, given either as an array or as a single
 * polyline wrapped into one. Equality treats the polyline list as an unordered set, and null
 * counts as empty.
 */
using System.Linq;
using Newtonsoft.Json;

namespace EvnoLio.Geometry
{
    public class Polygon : GeometryBase
    {
        public override string Type => "polygon";

        [JsonProperty("polylines")] public Polyline[] Polylines;

        public Polygon()
        {
        }

        public Polygon(Polyline[] polylines)
        {
            Polylines = polylines;
        }
        
        public Polygon(Polyline polyline)
        {
            Polylines = new []{ polyline };
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Polygon poly)) return false;
            var first = this.Polylines ?? new Polyline[0];
            var second = poly.Polylines ?? new Polyline[0];
            
            // The polygons are equal only when neither list has a polyline missing from the other.
            // This means [outer, inner] equals [inner, outer].
            var remaining = first.Except(second).ToArray();
            var remainingOther = second.Except(first).ToArray();

            if (remaining.Length == 0 && remainingOther.Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every instance returns the same hash, so hash-based steps such as Except always fall
        /// back to Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }
    }
}
