/*
 * A data holder for a point with type, data, colour and parent values, whose ToString joins the
 * point, type and data with no separators.
 */
using System.Drawing;
using Rhino.Geometry;

namespace Zensavo.GrasshopperPlugin
{
    class ZensavoNode
    {
        public Point3d Point { get; set; }
        public string Type { get; set; }
        public string Data { get; set; }
        public Color Color { get; set; }
        public string Parent { get; set; }
        public override string ToString()
        {
            return this.Point.ToString() + this.Type + this.Data;
        }
    }
}
