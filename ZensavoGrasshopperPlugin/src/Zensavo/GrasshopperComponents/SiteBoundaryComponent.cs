using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Reads the site boundary parcels from a variant.
    ///
    /// Each branch holds one parcel; within a branch the first curve is the outer boundary and any
    /// after it are holes, so a site with a courtyard comes back as two curves in one branch rather
    /// than as two parcels.
    /// </summary>
    public class SiteBoundaryComponent : ZensavoDataPackageReciever
    {
        public override Guid ComponentGuid => new Guid("35C5F9A8-B89D-4A06-BEDB-A57C4C5D8165");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.centerline.png");
        public override List<string> VariantData => new List<string> { "inputs/site_boundary" };

        protected override string ComponentHelp =>
            "One branch per parcel. Within a branch the first curve is the outer boundary and any others are holes " +
            "cut out of it, so a site with a courtyard comes back as two curves in one branch rather than as two parcels." +
            "<br/><br/>Use Site Boundary Upload to write it back.";

        public SiteBoundaryComponent()
          : base("Site Boundary", "Site Boundary", "Reads the site boundary parcels stored on a variant", "Zensavo", ZensavoCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(siteBoundaryName, "SB", "Site boundary, one branch per parcel. The first curve in a branch is the outer boundary, any others are holes.", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
        {
            // Each guard returns without setting the output, so a variant without a site boundary
            // leaves it empty and not in error.
            if (zensavoDataPackage?.VariantData == null) return;
            if (!zensavoDataPackage.VariantData.ContainsKey("inputs/site_boundary")) return;
            if (!(zensavoDataPackage.VariantData["inputs/site_boundary"].Value is MultiPolygon multiPolygon) || multiPolygon.Polygons == null) return;

            var outputs = new DataTree<object>();

            // The parcel index is appended to the path the component runs at.
            for (int i = 0; i < multiPolygon.Polygons.Length; i++)
            {
                // With the component at path {0} the third parcel goes to {0;2}, so parcels from
                // several variants do not merge.
                var outputPath = path.AppendElement(i);
                // A parcel that is null or has no polylines still gets its index, which keeps
                // later parcels at the same path number.
                var rings = RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(multiPolygon.Polygons[i]?.Polylines?.ToList());
                // Only polylines are kept and turned into curves, in the stored order, so the
                // outer ring stays first and holes follow.
                outputs.AddRange(rings.OfType<Rhino.Geometry.Polyline>().Select(ring => ring.ToPolylineCurve()), outputPath);
            }

            DA.SetDataTree(Params.IndexOfOutputParam(siteBoundaryName), outputs);
        }

        static readonly string siteBoundaryName = "Site Boundary";
    }
}
