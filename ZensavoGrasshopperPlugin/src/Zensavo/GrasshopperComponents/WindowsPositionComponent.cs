/*
 * Reads the placed windows of a variant and writes five parallel trees: a placement plane, width,
 * type id, sill height and height for each window. SolveForPackageAndPath takes the window list
 * out of the variant data, and VariantToDataTree walks it once, adding to every tree at the
 * incoming path so all five outputs stay item-aligned. CreatePlane and CalculateWindowWidth derive
 * the two computed values from the window's location, direction and scale and from its definition
 * in WindowHelper.
 */
using System;
using System.Collections.Generic;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Zensavo.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Zensavo.GrasshopperComponents
{
    public class WindowsPositionComponent : ZensavoDataPackageReciever
    {
        /// <summary>
        /// The only variant path read, in SolveForPackageAndPath.
        /// </summary>
        public override List<string> VariantData => new List<string>() { connectionPath };
        public override Guid ComponentGuid => new Guid("A8E2D4F6-3B1C-4A7E-9D5F-2C6B8E1A3F7D");
        protected override System.Drawing.Bitmap Icon => GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.windows position.png");

        protected override string ComponentHelp => "One entry per placed window. Plane, Width, Type, Sill Height "
            + "and Height line up item for item, so item i of each output "
            + "describes the same window.<br/><br/>"
            + "The plane sits in the facade, with its origin at the window "
            + "centre. For the window symbol geometry use Windows In Variant."
            + "<br/><br/>"
            + "If the outputs are empty, generate the variant in Zensavo first.";

        private static readonly string connectionPath = "outputs/window_instances";

        // Shared with WindowComponent so the two components' outputs never drift apart.
        private static readonly string planeName = WindowComponent.planeName;
        private static readonly string windowWidthName = WindowComponent.windowWidthName;
        private static readonly string windowTypeName = WindowComponent.windowTypeName;
        private static readonly string sillHeightName = WindowComponent.sillHeightName;
        private static readonly string windowHeightName = WindowComponent.windowHeightName;
        /// <summary>
        /// Appended to the Window Type output's description so it lists the accepted type values.
        /// </summary>
        private static readonly string validWindowTypes = WindowComponent.ValidWindowTypes;

        public WindowsPositionComponent()
            : base(
                  "Windows Position",
                  "Windows Position",
                  "Where each window sits in a variant, as a plane per window",
                  "Zensavo",
                  ZensavoCategories.Geometry.ToString()
                  )
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter(planeName, "P", "Placement plane of the window, origin at its centre in the facade", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowWidthName, "WW", "Window width in mm", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowTypeName, "WT", "Type of windows " + validWindowTypes, GH_ParamAccess.tree);
            pManager.AddNumberParameter(sillHeightName, "SH", "Height in mm from the floor to the bottom of the window", GH_ParamAccess.tree);
            pManager.AddNumberParameter(windowHeightName, "WH", "Height of the window opening in mm", GH_ParamAccess.tree);
        }

        private class WindowPositionDataTrees
        {
            public DataTree<object> Planes = new DataTree<object>();
            public DataTree<object> Width = new DataTree<object>();
            public DataTree<object> Type = new DataTree<object>();
            public DataTree<object> SillHeight = new DataTree<object>();
            public DataTree<object> WindowHeight = new DataTree<object>();
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
        {
            // Without window data the method returns before setting any output.
            if (!zensavoDataPackage.VariantData.ContainsKey(connectionPath))
                return;

            var variantData = zensavoDataPackage.VariantData[connectionPath];
            // The stored value is cast to a list of windows; the loop in VariantToDataTree then
            // iterates it directly.
            var windowList = variantData.Value as List<Window>;

            var result = VariantToDataTree(windowList, path);
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), result.Planes);
            DA.SetDataTree(Params.IndexOfOutputParam(windowWidthName), result.Width);
            DA.SetDataTree(Params.IndexOfOutputParam(windowTypeName), result.Type);
            DA.SetDataTree(Params.IndexOfOutputParam(sillHeightName), result.SillHeight);
            DA.SetDataTree(Params.IndexOfOutputParam(windowHeightName), result.WindowHeight);
        }

        private WindowPositionDataTrees VariantToDataTree(List<Window> windowList, GH_Path path)
        {
            var result = new WindowPositionDataTrees();

            // Every window adds one item to each tree at the same path, so item i in each tree
            // describes the same window and all windows of a package share one branch.
            foreach (var window in windowList)
            {
                result.Planes.Add(CreatePlane(window), path);
                result.Width.Add(CalculateWindowWidth(window), path);
                result.Type.Add(window.DefinitionId, path);
                result.SillHeight.Add(WindowHelper.GetEffectiveSillHeight(window), path);
                result.WindowHeight.Add(WindowHelper.GetEffectiveHeight(window), path);
            }

            return result;
        }

        private GH_Plane CreatePlane(Window window)
        {
            // The plane origin is raised by the effective sill height and half the window height,
            // so it sits at the window centre rather than at the window's base location.
            var sill = WindowHelper.GetEffectiveSillHeight(window);
            // For example, with a location z of 0, a sill of 900 and a height of 1200, the origin
            // sits at z = 900 + 600 = 1500.
            var planePoint = new Point3d(window.Location[0], window.Location[1], window.Location[2] + sill + WindowHelper.GetEffectiveHeight(window) / 2);
            // For a direction of (0,-1,0), world Z crossed with it gives (1,0,0), and the plane's
            // normal, X crossed with Z, comes back as (0,-1,0).
            var dir = new Vector3d(window.Direction[0], window.Direction[1], window.Direction[2]);
            // The direction is the facade's outward normal; world Z crossed with it gives the
            // horizontal axis in the facade. A direction parallel to Z gives a zero vector here and
            // no valid plane.
            var xAxis = Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            // The X axis runs along the facade and the Y axis up, so the plane lies in the facade
            // and its normal is the window direction.
            var plane = new Plane(planePoint, xAxis, Vector3d.ZAxis);
            return new GH_Plane(plane);
        }

        private double CalculateWindowWidth(Window window)
        {
            var windowDefinitionId = window.DefinitionId;

            // An unknown definition id throws rather than yielding a width, which stops the whole
            // solve for this package.
            if (!WindowHelper.WindowDefinitions.ContainsKey(windowDefinitionId))
                throw new Exception("Unknown window type " + windowDefinitionId);

            var windowDefinition = WindowHelper.WindowDefinitions[windowDefinitionId];

            var scale = window.Scale;
            // A scale of zero is read as unscaled, so the definition width is used as it is.
            if (scale == 0)
                scale = 1;
            // For example, a definition width of 1000 at scale 1.2 gives 1200, and at scale 0
            // gives 1000.
            return windowDefinition.Width * scale;
        }
    }
}
