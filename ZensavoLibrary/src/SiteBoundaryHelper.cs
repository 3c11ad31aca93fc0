using System;
using System.Collections.Generic;
using System.Linq;
using EvnoLio;
using EvnoLio.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Polyline = Rhino.Geometry.Polyline;

namespace Zensavo
{
    /// <summary>
    /// The site boundary is resolved to a <see cref="MultiPolygon"/> on the plugin: each closed Rhino
    /// curve becomes a <see cref="Polygon"/> ring (EvnoLio's MultiPolygon is <c>Polygon[]</c>).
    /// Rings nested inside another become its interior holes, anything not closed is skipped. Nesting is planar, with
    /// every ring projected flat: the boundary is a plan-view area, so its Z is irrelevant, and ignoring it also keeps
    /// a boundary drawn on a tilted plane from defeating the nesting check. A ring that is neither closed nor closable
    /// counts as skipped rather than guessing an edge.
    /// </summary>
    public static class SiteBoundaryHelper
    {
        /// <summary>
        /// The data path the boundary is persisted at.
        /// </summary>
        public const string DataPath = "inputs/site_boundary";

        /// <summary>
        /// The VariantData type describing the stored shape.
        /// </summary>
        public const string DataType = "site_boundary";

        /// <summary>
        /// Angle tolerance used when a ring that is not already a polyline is densified into one. Site boundaries
        /// are deliberately coarse, so this is generous.
        /// </summary>
        private const double AngleTolerance = 0.02;

        /// <summary>
        /// Builds the payload from every curve on <c>layer</c>. Closed rings nested inside another become its
        /// holes; open curves are logged and left out. A null layer yields an empty MultiPolygon.
        /// </summary>
        public static VariantData ToVariantData(RhinoDoc rhinoDoc, Layer layer)
        {
            // A null layer yields no curves; objects whose geometry is not a Curve come through as
            // null and are dropped by ToMultiPolygon.
            var curves = layer == null
                ? Enumerable.Empty<Curve>()
                : rhinoDoc.Objects.FindByLayer(layer).Select(rhinoObject => rhinoObject.Geometry as Curve);

            // The document's absolute tolerance decides both closability and containment, so the
            // same drawing can nest differently under a different tolerance.
            var multiPolygon = ToMultiPolygon(curves, rhinoDoc.ModelAbsoluteTolerance, out var skipped);

            if (skipped > 0)
                LogHelper.Info($"Site boundary: skipped {skipped} curve(s) that are not closed, site boundaries must be closed curves.", "[Zensavo] ");

            return new VariantData { Type = DataType, Value = multiPolygon };
        }

        /// <summary>
        /// True when this is no site boundary payload at all, or one with no rings. A <see cref="MultiPolygon"/> of
        /// zero closed curves is a real payload, but one that means no site boundary.
        /// </summary>
        public static bool IsEmpty(VariantData variantData)
        {
            var rings = (variantData?.Value as MultiPolygon)?.Polygons;
            return rings == null || rings.Length == 0;
        }

        /// <summary>
        /// The core conversion, checkable without a Rhino document (the tolerance is passed in): each closed
        /// curve becomes a <see cref="Polygon"/> ring - open curves are counted and left out, since a site boundary is
        /// an area - and a ring contained by exactly one other ring becomes that ring's interior (pinwheel
        /// arrangements, a ring in a ring in a ring, keep such rings on their own rather than guessed). Planar, with
        /// every ring projected flat - see <see cref="SiteBoundaryHelper"/>'s note on why.
        /// </summary>
        public static MultiPolygon ToMultiPolygon(IEnumerable<Curve> curves, double tolerance, out int skipped)
        {
            var rings = new List<Polyline>();
            skipped = 0;

            foreach (var curve in curves ?? Enumerable.Empty<Curve>())
            {
                if (curve == null)
                    continue;

                var ring = ToClosedRing(curve, tolerance);
                if (ring == null)
                    skipped++;
                else
                    rings.Add(ring);
            }

            // Flattened copies are used only for the containment test; the stored rings keep their
            // original Z.
            var testCurves = rings.Select(FlattenedTestCurve).ToList();

            // For each ring, count the rings containing it: exactly one makes it that ring's hole.
            // Zero, or two or more of them, and it stays a ring of its own rather than being demoted to a hole.
            var holeOf = new int[rings.Count];
            // This is O(n²) containment tests, one per ordered pair of distinct rings.
            for (var i = 0; i < rings.Count; i++)
            {
                holeOf[i] = -1;
                var containments = 0;
                for (var j = 0; j < rings.Count; j++)
                {
                    if (i == j)
                        continue;

                    if (Curve.PlanarClosedCurveRelationship(testCurves[i], testCurves[j], Plane.WorldXY, tolerance)
                        == RegionContainment.AInsideB)
                    {
                        containments++;
                        // Remembers the last container found; this only matters when the count
                        // ends at exactly one.
                        holeOf[i] = j;
                    }
                }

                // A ring inside two others (a ring in a ring in a ring) is not demoted, so the
                // innermost ring stays a separate polygon and its middle ring stays the outer's
                // hole.
                if (containments != 1)
                    holeOf[i] = -1;
            }

            var polygons = new List<Polygon>();
            for (var ring = 0; ring < rings.Count; ring++)
            {
                // Holes are skipped here because each one is emitted only as part of its parent's
                // Polygon.
                if (holeOf[ring] != -1) // a hole: folded into its parent's Polygon below
                    continue;

                // The outer ring is always parts[0]; any holes follow it in ring-index order.
                var parts = new List<EvnoLio.Geometry.Polyline> { (EvnoLio.Geometry.Polyline)rings[ring].ToZensavoGeometry() };
                for (var other = 0; other < rings.Count; other++)
                {
                    if (holeOf[other] == ring)
                        parts.Add((EvnoLio.Geometry.Polyline)rings[other].ToZensavoGeometry());
                }

                // A ring with no holes becomes a one-part Polygon.
                polygons.Add(new Polygon(parts.ToArray()));
            }

            return new MultiPolygon { Polygons = polygons.ToArray() };
        }

        /// <summary>
        /// The curve as a closed three-point-or-more ring, or null when it is not closed (or closable) or has
        /// nothing to become a closed ring from. A curve that already is a polyline is taken as-is.
        /// </summary>
        private static Polyline ToClosedRing(Curve curve, double tolerance)
        {
            // A closable curve (its ends within tolerance) is accepted even when it is not closed.
            if (!curve.IsClosed && !curve.IsClosable(tolerance))
                return null;

            if (!curve.TryGetPolyline(out var polyline))
            {
                // Not a polyline curve already: densify the closed curve (loose segment tolerance - a site boundary does not need finer).
                var openPolyline = curve.ToPolyline(Math.Max(tolerance, 0.1), AngleTolerance, 0, 0);
                if (openPolyline == null || !openPolyline.TryGetPolyline(out polyline))
                    return null;
            }

            // A closable but open polyline of three or more points is closed by repeating its
            // first point; fewer points cannot form an area and fall through to null.
            if (polyline.Count >= 3 && !polyline.IsClosed)
                polyline.Add(polyline[0]);

            return polyline.IsClosed ? polyline : null;
        }

        /// <summary>
        /// A copy of the ring with every vertex dropped to <c>z = 0</c>, so <see cref="Curve.PlanarClosedCurveRelationship"/>
        /// has planar curves to work with regardless of what Z the drawn boundary ring actually sits at.
        /// </summary>
        private static Curve FlattenedTestCurve(Polyline ring)
        {
            // Dropping Z lets a ring on a tilted plane still be tested against Plane.WorldXY.
            return new Polyline(ring.Select(point => new Point3d(point.X, point.Y, 0d))).ToPolylineCurve();
        }
    }
}
