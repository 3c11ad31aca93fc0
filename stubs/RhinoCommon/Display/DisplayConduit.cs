// Stand-in for Rhino's display conduits (the viewport renderer is not rebuilt): nothing is
// rendered; each call a conduit makes on the pipeline is recorded as a line of text that a host or
// test reads from DisplayPipeline.LastFrame after RhinoDoc.Views.Redraw().
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display) { RhinoDoc = doc; Display = display; }
        public RhinoDoc RhinoDoc { get; }
        public DisplayPipeline Display { get; }
    }

    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                lock (enabled)
                {
                    enabled.Remove(this);
                    if (value) enabled.Add(this);
                }
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>One frame: every enabled conduit draws into a new recording pipeline, which becomes DisplayPipeline.LastFrame.</summary>
        internal static void DrawAll(RhinoDoc doc)
        {
            DisplayConduit[] conduits;
            lock (enabled) conduits = enabled.ToArray();
            var pipeline = new DisplayPipeline();
            foreach (var c in conduits)
            {
                try { c.DrawForeground(new DrawEventArgs(doc, pipeline)); }
                catch (Exception ex) { pipeline.Record("Exception " + ex.GetType().Name + ": " + ex.Message); }
            }
            DisplayPipeline.SetLastFrame(pipeline.Calls);
        }
    }

    public class DisplayPipeline
    {
        private static IReadOnlyList<string> lastFrame = new string[0];
        private readonly List<string> _calls = new List<string>();

        internal DisplayPipeline() { }

        /// <summary>The draw calls of the latest redraw, in order, e.g. "Draw2dText GFA: 1,000m²".</summary>
        public static IReadOnlyList<string> LastFrame { get { lock (typeof(DisplayPipeline)) return lastFrame; } }
        internal static void SetLastFrame(IReadOnlyList<string> calls) { lock (typeof(DisplayPipeline)) lastFrame = calls; }

        internal IReadOnlyList<string> Calls => _calls.ToArray();
        internal void Record(string call) => _calls.Add(call);

        public RhinoViewport Viewport { get; } = new RhinoViewport();

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) =>
            Record("Draw2dText " + text);

        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) =>
            Record(string.Format(CultureInfo.InvariantCulture, "Draw2dLine {0},{1} {2},{3}", from.X, from.Y, to.X, to.Y));

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
            Record(string.Format(CultureInfo.InvariantCulture, "Draw2dRectangle {0},{1} {2}x{3}", rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));

        /// <summary>Text box of a fixed-pitch estimate: 0.6 × height per character, height per line.</summary>
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            var lines = (text ?? "").Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
            var width = (int)Math.Ceiling(lines.Max(l => l.Length) * height * 0.6);
            var h = lines.Length * height;
            var x = (int)definitionPoint.X - (middleJustified ? width / 2 : 0);
            var y = (int)definitionPoint.Y - (middleJustified ? h / 2 : 0);
            return new Rectangle(x, y, width, h);
        }
    }

    /// <summary>A top view of 1000 × 800 pixels, 1 pixel per model unit, world origin at the centre.</summary>
    public class RhinoViewport
    {
        internal RhinoViewport() { }

        public Point2d WorldToClient(Point3d worldPoint) => new Point2d(500 + worldPoint.X, 400 - worldPoint.Y);
    }
}
