using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Zensavo.GrasshopperTypes
{
    /// <summary>
    /// Where a building's input group sits: its location and facing, and the point its interior
    /// geometry is placed against.
    /// </summary>
    public class BuildingPosition
    {
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; }
        public string GroupId { get; set; }
        public Point3d InteriorAnchorPoint { get; set; }
    }

    /// <summary>
    /// A building position as geometry on a Grasshopper wire: it previews and bounds as its
    /// location, and casts to that point or to a plane at the location facing Direction.
    /// </summary>
    public class BuildingPositionType : GH_GeometricGoo<BuildingPosition>
    {
        public BuildingPositionType() { }

        public BuildingPositionType(BuildingPosition position) : base(position) { }

        public override string TypeName => "Building Position";

        public override BoundingBox Boundingbox => m_value == null ? BoundingBox.Empty : new BoundingBox(m_value.Location, m_value.Location);

        public override IGH_Goo Duplicate()
        {
            if (m_value == null) return new BuildingPositionType();
            return new BuildingPositionType(new BuildingPosition
            {
                Location = m_value.Location,
                Direction = m_value.Direction,
                GroupId = m_value.GroupId,
                InteriorAnchorPoint = m_value.InteriorAnchorPoint,
            });
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (m_value != null && typeof(Q) == typeof(Point3d))
            {
                target = (Q)(object)m_value.Location;
                return true;
            }
            if (m_value != null && typeof(Q) == typeof(Plane))
            {
                var xAxis = m_value.Direction;
                var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
                target = (Q)(object)(xAxis.IsZero || yAxis.IsZero ? new Plane(m_value.Location, Vector3d.ZAxis) : new Plane(m_value.Location, xAxis, yAxis));
                return true;
            }
            return base.CastTo(out target);
        }
    }
}
