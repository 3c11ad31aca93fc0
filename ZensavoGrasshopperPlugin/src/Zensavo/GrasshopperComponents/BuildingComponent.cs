/*
 * Reads one variant's generated buildings, stories, input groups and story containers, and turns
 * them into Grasshopper data trees for six outputs. SolveForPackageAndPath pulls each value out of
 * the variant data and settles the variant-wide outer wall width. It then hands everything to
 * VariantToDataTreeBuildingProperties, which fills a BuildingPropertyTrees holder in two passes,
 * first over buildings and then over stories. AnchorPointFor turns each building's input group
 * into the anchor-point value. The trees are written to the outputs only after both passes finish,
 * so a failure inside either pass leaves no output set by this call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Zensavo.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_IO.Serialization;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Overrides SolveForPackageAndPath, which receives a data package together with the branch
    /// path it belongs to; that path is the base from which every output branch below is built.
    /// </summary>
    public class BuildingComponent : ZensavoDataPackageReciever
    {
        /// <summary>
        /// Each output is registered in RegisterOutputParams and looked up through
        /// IndexOfOutputParam with the same one of these strings, so reordering the outputs does
        /// not break the lookups in SolveForPackageAndPath or Read.
        /// </summary>
        private static readonly string buildingIdsName = "Building Id";
        private static readonly string buildingMassName = "Building Mass";
        private static readonly string buildingNameName = "Building Name";
        private static readonly string storyHeightsName = "Story Height";
        private static readonly string buildingAnchorPointName = "Anchor Point";
        private static readonly string buildingOuterWallWidthName = "Outer Wall Width";
        /// <summary>
        /// Keys into the variant data; every one of these four, plus the shared outer-wall-width
        /// path, is read in SolveForPackageAndPath.
        /// </summary>
        private static readonly string groupsPath = "inputs/groups";
        private static readonly string buildingsPath = "outputs/buildings";
        private static readonly string storiesPath =  "outputs/stories";
        private static readonly string storyContainersPath = "inputs/story_containers";
        /// <summary>
        /// Grasshopper identifies a component type by this GUID, so changing it makes saved
        /// definitions stop recognising existing instances of this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("07DD3914-C1ED-409A-9B52-8D6321503E07");
        protected override System.Drawing.Bitmap Icon => GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.building.png");
        /// <summary>
        /// Lists exactly the five variant paths that SolveForPackageAndPath reads.
        /// </summary>
        public override List<string> VariantData => new List<string>() { groupsPath, buildingsPath, storiesPath, storyContainersPath, ZensavoComponent.outerWallWidthsPath };

        protected override string ComponentHelp => "Building Mass, Building Id, Building Name and Anchor Point "
            + "share one branch per variant, {X}, with one item per building "
            + "in it. They are filled in the same pass, so item i of each "
            + "always describes the same building, and a building whose mesh "
            + "cannot be built still takes its slot as a null rather than "
            + "shifting the ones after it.<br/><br/>"
            + "Story Height and Outer Wall Width branch differently: one "
            + "branch per building, {X;Building}, holding one value per story "
            + "from the bottom up, so item i of each describes the same story. "
            + "Do not expect them to line up with the four outputs above.<br/><br/>"
            + "Outer Wall Width is the story's own width when one is set, "
            + "otherwise the variant-wide width, defaulting to 350mm when the "
            + "variant has none set. It is for reading only: to change widths, "
            + "use the Story component's Id and Outer Wall Width outputs with "
            + "Outer Wall Width Upload, which pair up by branch.<br/><br/>"
            + "Anchor Point is the origin the building's interior geometry is "
            + "placed against; feed it to Building Transform to move or rotate "
            + "the building.<br/><br/>"
            + "If the outputs are empty the variant has not been generated "
            + "yet. Generate it in Zensavo first.";

        public BuildingComponent()
            : base(
                  "Building",
                  "Building",
                  "The buildings in a variant: mass, name, id, anchor point and story heights",
                  "Zensavo",
                  ZensavoCategories.Hierarchy.ToString()
                  )
        {
        }

        // base.Read must run first: it restores the output params before their access is set.
        public override bool Read(GH_IReader reader)
        {
            var result = base.Read(reader);
            // Forces tree access on the Outer Wall Width output whatever access the loaded file
            // held, since that output is written with SetDataTree.
            Params.Output[Params.IndexOfOutputParam(buildingOuterWallWidthName)].Access = GH_ParamAccess.tree;
            return result;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Registration order only fixes where the outputs appear; all code that reads them
            // finds them by name.
            pManager.AddGeometryParameter(buildingMassName, "BM", "Building mass mesh, one per building", GH_ParamAccess.tree);
            pManager.AddTextParameter(buildingIdsName, "ID", "Zensavo id of the building, feed to Building Transform or Building Story Height Assign", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(buildingAnchorPointName, "AP", "Anchor point for the interior geometry of the building", GH_ParamAccess.tree);
            pManager.AddTextParameter(buildingNameName, "N", "Name of the building", GH_ParamAccess.tree);
            pManager.AddNumberParameter(storyHeightsName, "SH", "Height in mm of each story, one value per story, branched by building", GH_ParamAccess.tree);
            pManager.AddNumberParameter(buildingOuterWallWidthName, "OWW", "Outer wall width in mm of each story, one value per story, branched by building. Falls back to the variant-wide width, 350 when unset", GH_ParamAccess.tree);
        }
        internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
        {
            // With no variant data the method returns without setting any output and without a
            // message.
            var data = zensavoDataPackage.VariantData;
            if (data == null)
                return;

            var buildings = data.GetVariantValue<List<Building>>(buildingsPath);
            // A missing buildings list is the one absent value that raises a warning; the other
            // lookups below may return null and are handled further down.
            if (buildings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No {buildingsPath} in this variant, nothing to show. Generate the variant in Zensavo first.");
                return;
            }
            // The default is replaced only when the key exists, its entry is not null and the
            // stored value is a boxed double; a boxed int such as 300 fails the type test and
            // leaves 350.
            var variantOuterWallWidth = 350d;
            if (data.ContainsKey(ZensavoComponent.outerWallWidthsPath) && data[ZensavoComponent.outerWallWidthsPath] != null && data[ZensavoComponent.outerWallWidthsPath].Value is double)
                variantOuterWallWidth = (double)data[ZensavoComponent.outerWallWidthsPath].Value;

            // Any of these three may be null: null groups give null anchor points, and null
            // stories leave both story trees empty.
            var groups = data.GetVariantValue<List<InputGroup>>(groupsPath);
            var stories = data.GetVariantValue<List<Story>>(storiesPath);
            var storyContainers = data.GetVariantValue<StoryContainers>(storyContainersPath);
            var buildingsDataTrees = VariantToDataTreeBuildingProperties(buildings, stories, groups, storyContainers, variantOuterWallWidth, path);

            DA.SetDataTree(Params.IndexOfOutputParam(buildingIdsName), buildingsDataTrees.BuildingIds);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingMassName), buildingsDataTrees.BuildingMass);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingAnchorPointName), buildingsDataTrees.AnchorPoint);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingNameName), buildingsDataTrees.BuildingName);
            DA.SetDataTree(Params.IndexOfOutputParam(storyHeightsName), buildingsDataTrees.StoryHeight);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingOuterWallWidthName), buildingsDataTrees.OuterWallWidth);
        }

        /// <summary>
        /// Bundles the six output trees so a single call can fill them together and hand them back
        /// to SolveForPackageAndPath.
        /// </summary>
        private class BuildingPropertyTrees
        {
            public DataTree<object> BuildingMass = new DataTree<object>();
            public DataTree<object> BuildingIds = new DataTree<object>();
            public DataTree<object> AnchorPoint = new DataTree<object>();
            public DataTree<object> BuildingName = new DataTree<object>();
            public DataTree<object> StoryHeight = new DataTree<object>();
            public DataTree<object> OuterWallWidth = new DataTree<object>();
        }

        private BuildingPropertyTrees VariantToDataTreeBuildingProperties(List<Building> buildingData, List<Story> storyData, List<InputGroup> groupData, StoryContainers storyContainers, double variantOuterWallWidth, GH_Path path)
        {
            var buildingDataTrees = new BuildingPropertyTrees();
            // Every iteration adds exactly one item to each of the four building trees at the same
            // path, including a null anchor point, so item i in each tree describes the same
            // building.
            for (int i = 0; i < buildingData.Count; i++)
            {
                var buildingProperties = buildingData[i];
                var buildingPath = buildingProperties.Id.GetPathFromId(path.Indices);
                // CullElement drops the last index of the path built from the id; for example,
                // {0;3;1} becomes {0;3}, so buildings whose ids differ only in that last index
                // share a branch.
                buildingPath = buildingPath.CullElement();
                buildingDataTrees.BuildingMass.Add(buildingProperties.Mesh.ConvertZensavoGeometryToRhinoGeometry(), buildingPath);
                buildingDataTrees.BuildingName.Add(buildingProperties.Name, buildingPath);
                buildingDataTrees.BuildingIds.Add(buildingProperties.Id, buildingPath);
                // The loop index is passed along so that a building without a group id can be
                // matched to a group by its position in the list.
                buildingDataTrees.AnchorPoint.Add(AnchorPointFor(buildingProperties, groupData, i), buildingPath);
            }

            // When there are no stories the two story trees stay empty while the building trees
            // are still returned.
            if (storyData == null)
                return buildingDataTrees;
            // Ordered by id, from the bottom story up.
            foreach (var storyProperties in storyData.OrderBy(s => s.Id.GetSortIndexFromId()))
            {
                // Story paths come from the story's own id in the same way as building paths, so
                // each story lands in the branch its id encodes, and the sort order sets item
                // order within that branch.
                var storyPath = storyProperties.Id.GetPathFromId(path.Indices);
                storyPath = storyPath.CullElement();
                buildingDataTrees.StoryHeight.Add(storyProperties.Height, storyPath);
                // Height and width are added in the same step at the same path, so item i of the
                // two story trees always refers to the same story.
                buildingDataTrees.OuterWallWidth.Add(StoryContainers.OuterWallWidthFor(storyContainers, storyProperties, variantOuterWallWidth), storyPath);
            }

            return buildingDataTrees;
        }

        // Matches the building's input group by id when it names one, otherwise by position.
        private static BuildingPositionType AnchorPointFor(Building building, List<InputGroup> groupData, int buildingIndex)
        {
            // Returns null in three cases: there is no group list, no group is matched, or the
            // matched group has no location.
            if (groupData == null)
                return null;
            // List.Find and ElementAtOrDefault both give null when nothing matches; for example,
            // building index 2 with no group id and only two groups finds nothing and gets a null
            // anchor.
            var group = building.InputGroupId != null
                ? groupData.Find(g => g.Id == building.InputGroupId)
                : groupData.ElementAtOrDefault(buildingIndex);
            if (group?.Location == null)
                return null;

            // The converted point serves as both Location and InteriorAnchorPoint, so the interior
            // geometry is anchored at the group's location.
            var location = group.Location.ConvertZensavoPointToRhinoPoint();
            return new BuildingPositionType(new BuildingPosition() {
                Location = location,
                Direction = group.Direction.ConvertZensavoVectorToRhinoVector(),
                GroupId = group.Id,
                InteriorAnchorPoint = location,
            });
        }
    }
}
