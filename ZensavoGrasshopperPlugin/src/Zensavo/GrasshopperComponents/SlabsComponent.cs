/*
 * Turns a variant's stories into floor slab geometry for Grasshopper. SolveForPackageAndPath takes
 * the story list from the package's outputs/stories entry, GetFloorMeshes builds one brep per
 * story from its interior polygon, and the resulting tree is set on the component's single output.
 * No state is kept between solves.
 */
using System;
using System.Collections.Generic;
using Zensavo.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using System.Drawing;
using Grasshopper.Kernel.Data;
using EvnoLio;
using EvnoLio.Geometry;
using Rhino.Geometry;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Receives one ZensavoDataPackage per path and outputs the slabs of that variant's stories.
    /// </summary>
    public class SlabsComponent : ZensavoDataPackageReciever
    {
        static readonly string slabsMeshName = "Slabs Meshes";
        static readonly string storiesPath = "outputs/stories";
        protected override string ComponentHelp => "One branch per story, " + storyStructureDescription + ". Holes are already cut where spaces are marked as cutting through the slab, so a stair or lift void appears in the mesh rather than having to be subtracted here." +
            "<br/><br/>If the output is empty, generate the variant in Zensavo first.";
        public SlabsComponent()
          : base("Slabs", "Slabs", "The floor slab mesh of each story in a variant", "Zensavo", ZensavoCategories.Geometry.ToString())
        {
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component in saved definitions, so changing
        /// it would break loading them.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B125F9CD-0E36-4992-AE57-F5A42FDB6359");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.slabs.png");

        /// <summary>
        /// Names outputs/stories as the only variant entry, the same key that
        /// SolveForPackageAndPath reads.
        /// </summary>
        public override List<string> VariantData => new List<string> { storiesPath };
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {

            // Tree access is needed so that each story keeps its own branch under the package
            // path.
            pManager.AddGeometryParameter(slabsMeshName, "SM", $"Floor slab mesh, one per story, with holes already cut {storyStructureDescription}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
        {
            // Returns without output when there is no package, no stories entry, or data of
            // another type.
            if (zensavoDataPackage != null && zensavoDataPackage.VariantData != null)
                if (zensavoDataPackage.VariantData.ContainsKey(storiesPath) && zensavoDataPackage.VariantData[storiesPath] is VariantData variantData && variantData.Value is List<Api.Story> stories)
                {
                    var outputs = GetFloorMeshes(stories, path);
                    DA.SetDataTree(Params.IndexOfOutputParam(slabsMeshName), outputs);
                }
        }

        /// <summary>
        /// Stories are handled in list order. An empty story list gives an empty tree, and that
        /// tree is still set on the output.
        /// </summary>
        DataTree<object> GetFloorMeshes(List<Api.Story> stories, GH_Path path)
        {
            DataTree<object> outputs = new DataTree<object>();
            foreach (var story in stories)
            {
                // The slab is built from each story's interior polygon with a thickness of 500 mm,
                // converted to the document units.
                Brep brep = RhinoHelper.PolygonToSlab(story.InteriorPolygon as Polygon, UnitHelper.GetMmValueInRhinoUnits(500));
                
                // Slabs are branched by story id under the running path, one slab per story
                // branch.
                outputs.Add(brep, GrasshopperHelper.GetPathFromId(story.Id, path.Indices));
            }
            // Items are the Brep objects from PolygonToSlab, stored as object so the tree fits the
            // geometry output.
            return outputs;
        }
    }
}
