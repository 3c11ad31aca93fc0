// Stand-in for Rhino's ViewTable (the CAD host is not rebuilt): Redraw reports pending layer
// changes and runs every enabled display conduit once, recording what they draw.
namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        private readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        public void Redraw()
        {
            _doc.Layers.ReportChanges();
            Rhino.Display.DisplayConduit.DrawAll(_doc);
        }
    }
}
