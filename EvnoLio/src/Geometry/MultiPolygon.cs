/*
 * Holds a serializable geometry made of polygons. Equality treats the polygon list as an unordered
 * set, so order and repeats are ignored and a null list equals an empty one.
 */
using System.Linq;
using Newtonsoft.Json;

namespace EvnoLio.Geometry
{
    public class MultiPolygon : GeometryBase
    {
        public override string Type => "multipolygon";

        [JsonProperty("polygons")] public Polygon[] Polygons;

        public MultiPolygon()
        {
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MultiPolygon poly)) return false;
            var first = this.Polygons ?? new Polygon[0];
            var second = poly.Polygons ?? new Polygon[0];
            
            // Except matches items through Polygon.Equals. For example, [A, B, A] and [B, A] leave
            // nothing over in either direction, so they count as equal.
            var remaining = first.Except(second).ToArray();
            var remainingOther = second.Except(first).ToArray();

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
