/*
 * Uploads wall centerlines and separators to the stories of a variant. GetData copies the Id,
 * Walls, Walls Width and Separators trees and the Remove Walls flag into worker fields, and
 * ConvertToVariantData then reads them for one branch path. For each Id branch carrying this
 * variant's prefix, the matching branches of the other inputs are found, with a single-branch
 * input used for every story. Curves become polylines, and each polyline segment becomes a
 * segment: "simple" with the parsed width for walls, "none" for separators, grouped by story id.
 * The result is a list of wrappers, per story an optional removal request followed by an upload
 * weighted by its segment count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvnoLio;
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Zensavo.GrasshopperComponents;

public class StoryWallUploadComponent : ZensavoUploader
{
    /// <summary>
    /// These names register the inputs and are also used in GetData to find them by index, so they
    /// must stay identical in both places.
    /// </summary>
    private static readonly string idsName = "Id";
    private static readonly string wallsName = "Walls";
    private static readonly string wallWidthsName = "Walls Width";
    private static readonly string separatorsName = "Separators";
    private static readonly string removeWallsName = "Remove Walls";

    public override Guid ComponentGuid => new Guid("B5202E11-D886-4AB5-97D3-8231EE344E1D");
    protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.story_wall_upload.png");
    protected override string ComponentHelp =>
        "<b>Matching</b><br/>" +
        "The Id tree drives this component: one pass per Id branch, and Walls, Walls Width and " +
        "Separators are each read at that <i>same</i> branch path. Feeding Id straight from the " +
        "Story component's Id output gives you the right paths for free.<br/><br/>" +
        "Two relaxations. An input with exactly one branch is used for every story, which is how you " +
        "apply one set of walls everywhere. A Walls Width branch shorter than its Walls branch repeats " +
        "its last value for the remaining walls, so a single width covers a whole story.<br/><br/>" +
        "Beyond that the paths must line up. An input with several branches and none matching a " +
        "story's path contributes nothing, and usually surfaces as \"is the input tree structure " +
        "correct?\". A Graft or Flatten between the Story component and this one is the usual cause.<br/><br/>" +
        "Only the first item of each Id branch is read, so flattening the Id output into one branch silently uploads to a single story." +
        "<br/><br/>" +
        "<b>Geometry</b><br/>" +
        "Curves are exploded into straight segments; each segment becomes one wall of the given width. " +
        "Width is read as text with a dot decimal separator, as the Story component emits it, and may " +
        "not exceed 10000mm. Separators upload as zero-width walls: they divide space without building anything." +
        "<br/><br/>" +
        "Separators and Remove Walls are optional. Remove Walls clears the story's existing walls " +
        "before the new ones land, and defaults to false.";

    public StoryWallUploadComponent()
        : base("Story Wall Upload", "Story Wall Up", "Uploads wall centerlines to the stories of a variant", "Zensavo", ZensavoCategories.Hierarchy.ToString())
    {
        BaseWorker = new StoryWallUploadWorker(this);
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(idsName, "ID", "Story ids from the Story component. Drives the matching: every other input is read at these branch paths", GH_ParamAccess.tree);
        pManager.AddGeometryParameter(wallsName, "W", "Wall centerlines, matched to Id by branch path. Curves are exploded into segments. A single branch is used for every story", GH_ParamAccess.tree);
        pManager.AddTextParameter(wallWidthsName, "WW", "Wall width in mm as text, dot decimal separator, max 10000. One per wall; a short branch repeats its last value", GH_ParamAccess.tree);
        pManager.AddGeometryParameter(separatorsName, "S", "Optional. Zero-width walls that divide space without building anything, matched to Id by branch path", GH_ParamAccess.tree);
        pManager.AddBooleanParameter(removeWallsName, "RW", "Optional. True clears the story's existing walls before uploading the new ones. Default false", GH_ParamAccess.item);

        // The two inputs are looked up by name after being added, so the component still runs when
        // Separators or Remove Walls is left unconnected.
        Params.Input[Params.IndexOfInputParam(separatorsName)].Optional = true;
        Params.Input[Params.IndexOfInputParam(removeWallsName)].Optional = true;

        base.RegisterInputParams(pManager);
    }

    public class StoryWallUploadWorker : ZensavoUploaderWorker
    {
        /// <summary>
        /// Only the upper bound is enforced: 10000 passes and 10000.1 fails, which aborts the whole
        /// conversion.
        /// </summary>
        private const double MaxWallWidthMm = 10000;

        /// <summary>
        /// GetData fills these fields and ConvertToVariantData reads them, so GetData must run
        /// first on the same worker instance.
        /// </summary>
        private GH_Structure<GH_String> ids;
        private GH_Structure<IGH_GeometricGoo> walls;
        private GH_Structure<GH_String> wallWidths;
        private GH_Structure<IGH_GeometricGoo> separators;
        /// <summary>
        /// Stays false unless the Remove Walls input supplies a value.
        /// </summary>
        private bool removeWalls = false;

        public StoryWallUploadWorker(GH_Component parent) : base(parent) {
        }

        public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
        {
            var parent = Parent as StoryWallUploadComponent;
            var variantDataWrappers = new List<VariantDataWrapper>();

            // Ids that do not start with this prefix are skipped both here and in the loop below,
            // so only this variant's stories are touched.
            var variantIdPrefix = GetVariantIdPrefix(branchPath);

            // story id -> wall segments, so removal and upload happen per story
            var uploadData = new Dictionary<string, List<WallGuideSegment>>();
            // Like the loop below, this reads only item 0 of each branch, so only stories that get
            // their walls here are cleared. Removal requests follow this list.
            var storyIds = ids.Branches.Select(b => b.FirstOrDefault())
                .Where(d => d is GH_String s && s.Value.StartsWith(variantIdPrefix))
                .Select(d => StripVariantPrefix(variantIdPrefix, ((GH_Goo<string>)d).Value))
                .ToList();

            // Walks the Id tree's paths and reads item 0 of each; the walls, widths and separators
            // for that story are then fetched at the same path.
            foreach (var idPath in ids.Paths)
            {
                var idGoo = ids.get_DataItem(idPath, 0) as GH_String;
                if (idGoo == null || !idGoo.Value.StartsWith(variantIdPrefix))
                    continue;

                var storyId = StripVariantPrefix(variantIdPrefix, idGoo.Value);

                // A null branch means the Walls tree has no branch at this Id path.
                var wallCurves = walls.get_Branch(idPath) as List<IGH_GeometricGoo>;
                // A single wall set drives every story; otherwise paths must already line up.
                if (wallCurves == null && walls.Paths.Count == 1)
                    wallCurves = walls.Branches[0];
                // Several branches and none at this path: this input gives the story no walls.
                if (wallCurves == null)
                    wallCurves = new List<IGH_GeometricGoo>();

                var wallSeparators = separators.get_Branch(idPath) as List<IGH_GeometricGoo>;
                if (wallSeparators == null && separators.Paths.Count == 1)
                    wallSeparators = separators.Branches[0];

                // The widths follow the same matching rule as walls: an exact path first, then a
                // single-branch fallback.
                var widths = wallWidths.get_Branch(idPath) as List<GH_String>;
                if (widths == null && wallWidths.Paths.Count == 1)
                    widths = wallWidths.Branches[0];

                // With widths ["200"] and 3 walls, every wall gets 200; with ["200","100"], walls
                // 0, 1 and 2 get 200, 100 and 100.
                for (var j = 0; j < wallCurves.Count; j++)
                {
                    // Width may be scalar (repeated for the whole story) or matched by index
                    var widthGoo = widths.Count > j ? widths[j] : widths.Last();
                    // Width text that does not parse, such as a comma decimal (no thousands
                    // separators are read), aborts the branch like an oversized width.
                    if (!double.TryParse(widthGoo.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
                    {
                        // Returning null discards everything already gathered in this call,
                        // including other stories' segments and any removal requests, not just the
                        // current story.
                        parent.Errors.Add((string.Format("Wall width must be a number in mm with a dot decimal separator (got {0})", widthGoo.Value), GH_RuntimeMessageLevel.Error));
                        return null;
                    }
                    if (width > MaxWallWidthMm)
                    {
                        parent.Errors.Add((string.Format("Wall width cannot exceed {0}mm (got {1}mm)", MaxWallWidthMm, width), GH_RuntimeMessageLevel.Error));
                        return null;
                    }

                    var curve = wallCurves[j];

                    if (curve == null)
                        continue;

                    // Only polyline results are used; any other geometry type is skipped by the
                    // check below.
                    var zensavoGeometries = GrasshopperHelper.ToZensavoGeometries(curve);
                    foreach (var geometry in zensavoGeometries)
                    {
                        if (geometry is not Api.Geometry.Polyline polyline)
                            continue;

                        // Each straight segment of a polyline becomes one wall of the given width.
                        for (int i = 0; i < polyline.points.Length - 1; i++)
                        {
                            // A polyline with n points yields n-1 walls, so a 4-point polyline
                            // becomes 3 walls of the same width.
                            var wallGuide = new WallGuideSegment()
                            {
                                Geometry = new GeometryType("simple", width),
                                LineSegment = new LineSegment(polyline.points[i], polyline.points[i + 1])
                            };
                            // The list is created only when a first segment exists, so a story
                            // with no segments has no key and is skipped at the upload step.
                            if (!uploadData.ContainsKey(storyId))
                                uploadData.Add(storyId, new List<WallGuideSegment>());
                            uploadData[storyId].Add(wallGuide);
                        }
                    }
                }

                // A Separators tree with several branches and none at this path adds no separators
                // for the story.
                if (wallSeparators == null)
                    wallSeparators = new List<IGH_GeometricGoo>();

                // Separators never read the widths, so a bad width can only abort through the
                // walls loop above.
                for (var j = 0; j < wallSeparators.Count; j++)
                {
                    var curve = wallSeparators[j];

                    if (curve == null)
                        continue;

                    var zensavoGeometries = GrasshopperHelper.ToZensavoGeometries(curve);
                    foreach (var geometry in zensavoGeometries)
                    {
                        if (geometry is not Api.Geometry.Polyline polyline)
                            continue;

                        for (int i = 0; i < polyline.points.Length - 1; i++)
                        {
                            // Separator: a zero width wall dividing space without building anything
                            var wallGuide = new WallGuideSegment()
                            {
                                Geometry = new GeometryType("none"),
                                LineSegment = new LineSegment(polyline.points[i], polyline.points[i + 1])
                            };
                            if (!uploadData.ContainsKey(storyId))
                                uploadData.Add(storyId, new List<WallGuideSegment>());
                            uploadData[storyId].Add(wallGuide);
                        }
                    }
                }
            }

            // Iterates storyIds rather than uploadData, so output order follows the Id tree and
            // each story's removal wrapper precedes its upload wrapper.
            foreach (var storyId in storyIds)
            {
                // The removal request is made for every prefixed story id when the flag is set,
                // including stories that receive no new segments; it carries weight 0.
                if (removeWalls)
                {
                    var removeStoryPlansPayload = new RemoveStoryPlansPayload()
                    {
                        StoryPlans = new List<string> { storyId }
                    };
                    var removeStoryPlansWrapper = new VariantDataWrapper()
                    {
                        VariantData = removeStoryPlansPayload,
                        VariantDataPath = "N/A",
                        VariantDataType = removeStoryPlansDataType,
                        Weight = 0
                    };
                    variantDataWrappers.Add(removeStoryPlansWrapper);
                }

                // A story with no segments produces nothing beyond a possible removal request.
                if (!uploadData.ContainsKey(storyId))
                    continue;

                // One payload per story, carrying that story's walls and separators together and
                // naming only that story id.
                var newUploadData = new WallGuideSegmentPayload() { WallGuideSegments = uploadData[storyId].ToArray() };
                newUploadData.StoryIds = new[] { storyId };

                var item = new VariantDataWrapper() { VariantData = newUploadData, VariantDataPath = "N/A", VariantDataType = uploadWallGuideSegmentsDataType, Weight = uploadData[storyId].Count };
                variantDataWrappers.Add(item);
            }

            return variantDataWrappers;
        }

        public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
        {
            // The new worker starts with empty fields; GetData must fill them before
            // ConvertToVariantData runs.
            return new StoryWallUploadWorker(Parent);
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            // The four geometry and text inputs are read as whole trees so that branch paths can
            // be matched; the Remove Walls flag is read as a single item.
            DA.GetDataTree(Params.IndexOfInputParam(idsName), out ids);
            DA.GetDataTree(Params.IndexOfInputParam(wallsName), out walls);
            DA.GetDataTree(Params.IndexOfInputParam(wallWidthsName), out wallWidths);
            DA.GetDataTree(Params.IndexOfInputParam(separatorsName), out separators);

            DA.GetData(removeWallsName, ref removeWalls);

            base.GetData(DA, Params);
        }
    }
}
