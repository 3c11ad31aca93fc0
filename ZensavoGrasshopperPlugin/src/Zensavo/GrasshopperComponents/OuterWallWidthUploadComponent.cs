using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Sets the outer wall width for an existing variant via inputs/outer_wall_width,
    /// or per story via inputs/story_containers when Story Id is connected.
    ///
    /// Per-story widths are matched to story ids by branch path, and stories that share a width
    /// are sent together in one request.
    /// </summary>
    public class OuterWallWidthUploadComponent : ZensavoUploader
    {
        public static readonly string wallWidthName = "Wall Width";
        public static readonly string storyIdName = "Story Id";

        public override Guid ComponentGuid { get => new Guid("A3F1B8D2-6E4C-4A9F-B7D5-2C8E9F1A3B5D"); }

        protected override string ComponentHelp =>
            "Leave Story Id unconnected to set the variant-wide outer wall width: one number, read at the Zensavo " +
            "Data branch path, or from Wall Width's only branch. Stories that have their own width keep it, the " +
            "variant-wide width only applies to the rest.<br/><br/>" +
            "Connect Story Id to the Story component's Id output to give stories their own width. Wall Width is " +
            "matched to Story Id by branch path, so the Story component's Outer Wall Width output lines up as it " +
            "is. Within a branch, item i goes to id i and the last width repeats; a Wall Width tree with a single " +
            "branch is used for every story. A story's own width can be changed but not removed.<br/><br/>" +
            "Do not feed per-story widths in without Story Id: only the first one would be sent, and it would " +
            "become the width of every story without its own. Widths must be positive, and Zensavo rejects a width " +
            "that leaves a story with no floor area. This is an input the variant is generated from, so regenerate " +
            "the variant in Zensavo afterwards to see the walls change.";

        public OuterWallWidthUploadComponent()
            : base("Outer Wall Width Upload", "Wall Width",
                  "Sets the outer wall width for a variant, or for individual stories", "Zensavo",
                  ZensavoCategories.Geometry.ToString())
        {
            BaseWorker = new OuterWallWidthUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(wallWidthName, "WW",
                "Outer wall width in mm. One value for the whole variant, or per story matched to Story Id by branch",
                GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
            int id = pManager.AddTextParameter(storyIdName, "ID",
                "Optional story ids from the Story component's Id output. Leave unconnected to set the variant-wide width",
                GH_ParamAccess.tree);
            pManager[id].Optional = true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool result = GrasshopperHelper.ReadWithAddedParams(this, reader, r => base.Read(r));
            Params.Input[Params.IndexOfInputParam(wallWidthName)].Access = GH_ParamAccess.tree;
            return result;
        }

        public class OuterWallWidthUploadWorker : ZensavoUploaderWorker
        {
            private static readonly string OuterWallWidthPath = "inputs/outer_wall_width";
            private static readonly string StoryContainersPath = "inputs/story_containers";

            private GH_Structure<GH_Number> wallWidths = new GH_Structure<GH_Number>();
            private GH_Structure<GH_String> storyIds = new GH_Structure<GH_String>();

            // Story Id is an optional input; IsEmpty is true both when nothing is connected and
            // when something feeding it produced nothing, so this keeps those two cases apart.
            // Deciding on IsEmpty alone would switch to the variant-wide payload whenever Story Id
            // was temporarily empty, silently replacing per-story widths with one.
            private bool storyIdConnected;

            public OuterWallWidthUploadWorker(GH_Component parent) : base(parent)
            {
            }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var parent = Parent as OuterWallWidthUploadComponent;

                // Without connected story ids one number sets the whole variant; stories that
                // already have their own width keep it.
                if (!storyIdConnected)
                {
                    var widths = WidthsAt(branchPath);
                    if (widths.Count == 0)
                    {
                        parent.Errors.Add(($"No wall width at branch {branchPath}", GH_RuntimeMessageLevel.Error));
                        return null;
                    }
                    // One value sets the whole variant, so ignoring the rest would be a surprise.
                    if (widths.Count > 1)
                        parent.Errors.Add(("Story Id is not connected, so only the first Wall Width is sent, as the variant-wide width", GH_RuntimeMessageLevel.Warning));

                    // Only the first width is checked and sent; the rest were warned about above.
                    if (!IsPositive(parent, widths[0])) return null;

                    return new List<VariantDataWrapper> { new VariantDataWrapper
                    {
                        VariantData = new Dictionary<string, object> { { "outerWallWidth", widths[0] } },
                        VariantDataPath = OuterWallWidthPath,
                        VariantDataType = "main_inputs",
                        Weight = 1
                    }};
                }

                // Connected but empty sends nothing, rather than falling back to the variant-wide
                // payload.
                if (storyIds.IsEmpty)
                {
                    parent.Errors.Add(("Story Id is connected but empty, nothing sent", GH_RuntimeMessageLevel.Warning));
                    return null;
                }

                // Story ids may carry the variant id as a prefix; it is stripped so only the bare
                // story id is sent.
                string variantIdPrefix = GetVariantIdPrefix(branchPath);
                // Keyed by exact width, so stories sharing a width go in one request; 250 and
                // 250.0 share a key, but 250 and 250.0000001 make two requests.
                var storyIdsByWidth = new Dictionary<double, List<string>>();
                foreach (GH_Path storyPath in storyIds.Paths)
                {
                    var ids = storyIds.get_Branch(storyPath).OfType<GH_String>().ToList();
                    var widths = WidthsAt(storyPath);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string storyId = StripVariantPrefix(variantIdPrefix, ids[i].Value);
                        // Ids that strip to nothing are skipped rather than sent.
                        if (storyId == "") continue;

                        if (widths.Count == 0)
                        {
                            // Different from one width on too few: there the right thing is to
                            // send the widths there are, here there is nothing to send them to.
                            parent.Errors.Add(($"No wall width at branch {storyPath}", GH_RuntimeMessageLevel.Error));
                            return null;
                        }
                        // Item i takes width i, and once the widths run out the last one repeats:
                        // widths {200, 300} with three ids give 200, 300, 300.
                        double width = widths[Math.Min(i, widths.Count - 1)];
                        // One non-positive width stops the whole pass, so no partial set of
                        // stories is sent.
                        if (!IsPositive(parent, width)) return null;

                        if (!storyIdsByWidth.ContainsKey(width)) storyIdsByWidth.Add(width, new List<string>());
                        storyIdsByWidth[width].Add(storyId);
                    }
                }

                // Weight is the number of stories in the request, so a width shared by three
                // stories weighs 3.
                return storyIdsByWidth.Select(kv => new VariantDataWrapper
                {
                    VariantData = new StoryOuterWallWidthPayLoad
                    {
                        StoryIds = kv.Value,
                        OuterWallWidth = kv.Key
                    },
                    VariantDataPath = StoryContainersPath,
                    VariantDataType = "updateStoryOuterWallWidth",
                    Weight = kv.Value.Count
                }).ToList();
            }

            // At this branch, or the tree's only branch if it has one. A tree with a single branch
            // is what you get from a single number, so repeating it across every story saves a
            // Path Mapper for the common one-width-per-variant case; with more branches a missing
            // one is reported rather than guessed at.
            private List<double> WidthsAt(GH_Path path)
            {
                System.Collections.IList branch =
                    wallWidths.PathExists(path) ? wallWidths.get_Branch(path) :
                    wallWidths.PathCount == 1 ? wallWidths.Branches[0] :
                    null;
                // No branch at the path in a tree with several branches gives an empty list, which
                // the callers report as an error.
                return branch?.OfType<GH_Number>().Select(n => n.Value).ToList() ?? new List<double>();
            }

            private static bool IsPositive(OuterWallWidthUploadComponent parent, double width)
            {
                if (width > 0) return true;
                parent.Errors.Add(($"Wall width must be a positive number (got {width}mm)", GH_RuntimeMessageLevel.Error));
                return false;
            }

            public override WorkerInstance Duplicate()
            {
                return new OuterWallWidthUploadWorker(Parent);
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = Parent as OuterWallWidthUploadComponent;
                DA.GetDataTree(parent.Params.IndexOfInputParam(wallWidthName), out wallWidths);
                int storyIdIndex = parent.Params.IndexOfInputParam(storyIdName);
                DA.GetDataTree(storyIdIndex, out storyIds);
                var storyIdParam = parent.Params.Input[storyIdIndex];
                // Counts as connected if wired or if it holds data; data without a wire would be
                // internalised values.
                storyIdConnected = storyIdParam.SourceCount > 0 || !storyIdParam.VolatileData.IsEmpty;
                // The base read runs last, after this component's own inputs are taken.
                base.GetData(DA, Params);
            }
        }
    }
}
