/*
 * Draws statistics in the Rhino viewport foreground. A corner block shows GFA, NIA as a percentage
 * and building count. Each building gets a boxed label floating above it with a line down to it.
 * Setting any numeric property or adding building text or a point sets DataAssigned, which gates
 * all drawing. Building texts and points are parallel lists matched by index. A label is moved
 * above a block instance whose definition name is "Zensavo Building Position" followed by the
 * label's group id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Zensavo
{
    public class ViewportOverlayConduit : DisplayConduit
    {
        /// <summary>
        /// Never reset inside this class, so once set, drawing continues after Clear with empty
        /// building lists.
        /// </summary>
        public bool DataAssigned { get; set; }
        double totalGfa = 0;
        public double TotalGfa
        {
            get => totalGfa;
            set
            {
                totalGfa = value;
                DataAssigned = true;
            }
        }
        double totalNia = 0;
        public double TotalNia
        {
            get => totalNia;
            set
            {
                totalNia = value;
                DataAssigned = true;
            }
        }
        double averageNiaEnclosureRatio = 0;
        public double AverageNiaEnclosureRatio
        {
            get => averageNiaEnclosureRatio;
            set
            {
                averageNiaEnclosureRatio = value;
                DataAssigned = true;
            }
        }
        double siteArea = 0;
        public double SiteArea
        {
            get => siteArea;
            set
            {
                siteArea = value;
                DataAssigned = true;
            }
        }
        int buildingCount = 0;
        public int BuildingCount
        {
            get => buildingCount;
            set
            {
                buildingCount = value;
                DataAssigned = true;
            }
        }
        List<ViewportStats> BuildingText { get; set; } = null;
        List<Point3d> BuildingPoints { get; set; } = null;
        /// <summary>
        /// 30000 mm, about 30 m, converted to document units; this is how far the label sits above
        /// the building top.
        /// </summary>
        public static double HeightAboveBuilding => UnitHelper.GetMmValueInRhinoUnits(30000);

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (DataAssigned && e.RhinoDoc != null)
            {
                DrawCornerStats(e.Display);
                DrawBuildingStats(e.Display);
            }
            base.DrawForeground(e);
        }

        public void Clear()
        {
            BuildingText = new List<ViewportStats>();
            BuildingPoints = new List<Point3d>();
        }

        private static readonly Color textColor = Color.FromArgb(255, 255, 255);
        /// <summary>
        /// Alpha 207 makes the label background partly transparent.
        /// </summary>
        private static readonly Color backColor = Color.FromArgb(207, 48, 48, 48);
        private static readonly Color cornerTextColor = Color.FromArgb(48, 48, 48);

        private void DrawCornerStats(DisplayPipeline displayPipeline)
        {
            var xStart = 10;
            var yStart = 30;
            var point = new Point2d(xStart, yStart);
            // Shows NIA as a share of GFA: NIA 800 over GFA 1000 gives 80%. A zero GFA shows 0
            // instead of dividing by zero.
            var gfaPercentage = totalGfa == 0 ? 0 : totalNia / totalGfa * 100;
            var text =
                $"GFA: {RhinoHelper.NiceNumber(TotalGfa, 0)}{UnitHelper.GetUnitSquareString()}{Environment.NewLine}" +
                $"NIA: {RhinoHelper.NiceNumber(gfaPercentage, 0)}%{Environment.NewLine}" +
                $"Building count: {BuildingCount}";
            Draw2dText(displayPipeline, text, cornerTextColor, point, false);
        }

        private void Draw2dText(DisplayPipeline displayPipeline, string text, Color textColor, Point2d point2d, bool middleJustified)
        {
            var strings = text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var count = 0;
            var cursor = point2d;
            foreach (var s in strings)
            {
                cursor.Y = point2d.Y + count * 12;
                displayPipeline.Draw2dText(s, textColor, cursor, middleJustified, 12, "Arial");
                count++;
            }
        }

        /// <summary>
        /// Each text entry takes the point at the same index, so BuildingPoints must hold at least
        /// as many entries as BuildingText.
        /// </summary>
        private void DrawBuildingStats(DisplayPipeline displayPipeline)
        {
            if (BuildingText != null && BuildingPoints!= null)
            {
                var doc = RhinoDoc.ActiveDoc;
                var textCount = 0;
                foreach (var viewportStats in BuildingText)
                {
                    var offsetPoint = BuildingPoints[textCount];

                    // For every label this scans all block instances in the active document and
                    // keeps the first whose definition matches the group id.
                    foreach (var rhinoObject in doc.Objects.FindByObjectType(Rhino.DocObjects.ObjectType.InstanceReference))
                    {
                        if (rhinoObject is Rhino.DocObjects.InstanceObject instanceObject)
                        {
                            if (instanceObject.InstanceDefinition.Name.StartsWith("Zensavo Building Position"))
                            {
                                var groupId = instanceObject.InstanceDefinition.Name.Substring("Zensavo Building Position".Length);
                                if (groupId == viewportStats.BuildingInputGroupId)
                                {
                                    var bb = instanceObject.Geometry.GetBoundingBox(false);
                                    // Uses the instance's insertion point in plan and places the
                                    // label HeightAboveBuilding above the top of its bounding box.
                                    offsetPoint = new Point3d(instanceObject.InsertionPoint.X, instanceObject.InsertionPoint.Y,  bb.Max.Z + HeightAboveBuilding);
                                    break;
                                }
                            }
                        }
                    }

                    var point = new Point3d(offsetPoint.X, offsetPoint.Y, offsetPoint.Z);
                    // The leader line runs from the label point straight down by
                    // HeightAboveBuilding, which reaches the building top when a matching instance
                    // was found.
                    var endPoint = new Point3d(offsetPoint.X, offsetPoint.Y, offsetPoint.Z - HeightAboveBuilding);

                    var point2D = displayPipeline.Viewport.WorldToClient(point);
                    var endpoint2D = displayPipeline.Viewport.WorldToClient(endPoint);

                    var worldPoint2d = displayPipeline.Viewport.WorldToClient(offsetPoint);

                    // Measured centred on the label point at size 14, while the text itself is
                    // drawn below at size 12.
                    var bounds = displayPipeline.Measure2dText(viewportStats.BuildingText, worldPoint2d, true, 0, 14, "Arial");
                    bounds = FixNegativeHeightRectangle(bounds);
                    bounds.Height -= 8; //Trim off a little from the bottom

                    var start = new PointF((float)point2D.X, (float)point2D.Y);
                    var end = new PointF((float)endpoint2D.X, (float)endpoint2D.Y);
                    displayPipeline.Draw2dLine(start, end, Color.Black, 1);
                    displayPipeline.Draw2dRectangle(bounds, Color.Black, 2, backColor);
                    Draw2dText(displayPipeline, viewportStats.BuildingText, textColor, new Point2d(bounds.X + 5, bounds.Y + 5), false);
                    textCount++;
                }
            }
        }

        /// <summary>
        /// Turns a rectangle with negative height into the same area with positive height: y 100
        /// and height -30 become y 70 and height 30.
        /// </summary>
        private Rectangle FixNegativeHeightRectangle(Rectangle rectangle)
        {
            if (rectangle.Height > 0) return rectangle;

            var width = rectangle.Width;
            var x = rectangle.X;
            var y = rectangle.Y + rectangle.Height;
            var height = -rectangle.Height;

            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Texts must be added in the same order as their points in BuildingPointsAdd, because
        /// drawing pairs them by index.
        /// </summary>
        internal void BuildingTextAdd(string dataText, string inputGroupId)
        {
            if (BuildingText == null) BuildingText = new List<ViewportStats>();
            var viewportStats = new ViewportStats
            {
                BuildingText = dataText,
                BuildingInputGroupId = inputGroupId
            };
            BuildingText.Add(viewportStats);
            DataAssigned = true;
        }

        internal void BuildingPointsAdd(Point3d point3d)
        {
            if (BuildingPoints == null) BuildingPoints = new List<Point3d>();
            BuildingPoints.Add(point3d);
            DataAssigned = true;
        }

        public struct ViewportStats
        {
            public string BuildingText;
            public string BuildingInputGroupId;
        }
    }
}
