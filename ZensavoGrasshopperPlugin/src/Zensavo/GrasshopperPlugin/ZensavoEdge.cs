/*
 * A data holder for a connection between two named ends, with their points, a type and a line,
 * whose ToString joins the names with a dash, such as A-B.
 */
using Rhino.Geometry;

namespace Zensavo.GrasshopperPlugin
{
    class ZensavoEdge
    {
        public Point3d FromPoint { get; set; }
        public Point3d ToPoint { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Type { get; set; }
        public Line Line { get; set; }

        public override string ToString()
        {
            return this.From + "-" + this.To;
        }
    }
}
