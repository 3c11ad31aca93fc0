/*
 * Uploads closed curves as a variant's site boundary. GetData runs first: it stores the curve tree
 * and whether the curve input has a wire in worker fields. ConvertToVariantData then reads those
 * fields for each Zensavo Data branch. It chooses the curves for that branch, turns them into a
 * MultiPolygon with SiteBoundaryHelper at the document's tolerance, and returns a single wrapper
 * for inputs/site_boundary. Curves that cannot be closed only raise a warning. A missing wire or
 * an unmatched branch stops the upload for that branch with an error.
 */
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Sets the site boundary parcels for an existing variant via inputs/site_boundary.
    ///
    /// Curves lying inside another become holes in it, curves beside each other become separate
    /// parcels.
    ///
    /// A curve that will not close is dropped rather than failing the whole upload, and is warned
    /// about, not silent.
    /// </summary>
    public class SiteBoundaryUploadComponent : ZensavoUploader
    {
        /// <summary>
        /// Grasshopper saves this id in definitions, so changing it breaks files that already
        /// contain the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3E449391-FBCA-41B5-B7A4-7ADBC323257A");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.centerline.png");

        protected override string ComponentHelp =>
          "One pass per Zensavo Data branch, with Site Boundary read at that same branch path. " +
          "A curve tree with exactly one branch is used for every connected variant; otherwise a variant with no matching " +
          "branch is reported as an error rather than silently skipped." +
          "<br/><br/>Curves must be closed. One that cannot be closed is skipped with a warning rather than failing the whole upload. " +
          "A curve lying inside another becomes a hole in it; curves beside each other become separate parcels." +
          "<br/><br/>Disconnecting the curve input is treated as a mistake, not as an instruction to clear the boundary, so a " +
          "loose wire will not wipe your site." +
          "<br/><br/>This is an input the variant is generated from, so regenerate the variant in Zensavo afterwards.";

        /// <summary>
        /// Used both to register the input and to look up its index in GetData, so the two uses
        /// must match.
        /// </summary>
        public static readonly string siteBoundaryName = "Site Boundary";

        public SiteBoundaryUploadComponent()
            : base("Site Boundary Upload", "Site Boundary Up", "Uploads the site boundary parcels a variant is generated within", "Zensavo",
                  ZensavoCategories.Geometry.ToString())
        {
            // The uploader base uses this worker; copies made through Duplicate are separate from
            // this instance.
            BaseWorker = new SiteBoundaryUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access lets the worker pick a branch by the Zensavo Data path itself instead of
            // Grasshopper matching items.
            pManager.AddCurveParameter(siteBoundaryName, "SB", "Closed curves for the site boundary. A curve inside another becomes a hole in it, the rest become separate parcels.", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }

        public class SiteBoundaryUploadWorker : ZensavoUploaderWorker
        {
            private GH_Structure<GH_Curve> siteBoundaryCurves = new GH_Structure<GH_Curve>();

            // Only a disconnected input is refused; a wired but empty tree is still sent.
            private bool curveInputConnected;

            public SiteBoundaryUploadWorker(GH_Component parent) : base(parent)
            {
            }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var parent = Parent as SiteBoundaryUploadComponent;

                // Refusing here, before any conversion, keeps a loose wire from sending an empty
                // boundary that would replace the stored one.
                if (!curveInputConnected)
                {
                    parent.Errors.Add(("No curves connected, connect closed curves to set the site boundary", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                // The branch at this Zensavo Data path comes first; only if there is none does a
                // tree with exactly one branch serve every variant.
                var ghCurves = siteBoundaryCurves.get_Branch(branchPath) as List<GH_Curve>;
                // Example: curves only on {0} with Zensavo Data on {0} and {1}: branch {1} is
                // missing, so the single branch {0} is used for both.
                if (ghCurves == null && siteBoundaryCurves.Branches.Count == 1)
                    ghCurves = siteBoundaryCurves.Branches[0];

                // A tree that is empty gets past this check, so a wired input with no curves still
                // uploads an empty boundary.
                if (ghCurves == null && !siteBoundaryCurves.IsEmpty)
                {
                    parent.Errors.Add(($"No curves found for path {branchPath}, check the input tree structure", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                // A null branch becomes an empty list, and null curves are dropped before
                // conversion.
                var curves = (ghCurves ?? new List<GH_Curve>())
                    .Select(ghCurve => ghCurve?.Value)
                    .Where(curve => curve != null)
                    .ToList();

                // Falls back to 0.001 when no Rhino document is open, so closing and containment
                // checks still have a tolerance.
                double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                int skipped = 0;
                var site = SiteBoundaryHelper.ToMultiPolygon(curves, tolerance, out skipped);

                // Only a warning, so the upload goes ahead with the curves that could be closed.
                if (skipped > 0)
                    parent.Errors.Add(($"Skipped {skipped} curve(s) that could not be closed, site boundaries must be closed curves", GH_RuntimeMessageLevel.Warning));

                // The whole boundary goes as one item with weight 1, however many parcels or
                // curves it holds.
                return new List<VariantDataWrapper>
                {
                    new VariantDataWrapper
                    {
                        VariantData = site,
                        VariantDataPath = "inputs/site_boundary",
                        VariantDataType = "site_boundary",
                        Weight = 1
                    }
                };
            }

            /// <summary>
            /// The new worker starts with empty fields; GetData fills them before
            /// ConvertToVariantData reads them.
            /// </summary>
            public override WorkerInstance Duplicate()
            {
                return new SiteBoundaryUploadWorker(Parent);
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = Parent as SiteBoundaryUploadComponent;
                int index = parent.Params.IndexOfInputParam(siteBoundaryName);
                DA.GetDataTree(index, out siteBoundaryCurves);
                // Only wires are counted, so data internalised in the parameter with no wire
                // attached is refused as disconnected.
                curveInputConnected = parent.Params.Input[index].SourceCount > 0;
                // Runs after the curve fields are set, so they already hold the current inputs
                // when the base reads its own inputs.
                base.GetData(DA, Params);
            }
        }
    }
}
