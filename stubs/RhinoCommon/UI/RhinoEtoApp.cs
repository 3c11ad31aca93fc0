// Stand-in for Rhino's Rhino.UI.RhinoEtoApp (the CAD host is not rebuilt): the host has no main
// window, so dialogs shown over it have no owner.
namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => null;
    }
}
