/*
 * Turns a variant's stories into six output trees: floor surfaces, variant-prefixed ids, outer
 * wall widths, wall centerlines, their widths as text, and separator lines. VariantToDataTree
 * builds all six in one pass, and SolveForPackageAndPath hands each tree to its output by name.
 * Each story's branch path comes from its id combined with the incoming path indices, so every
 * tree shares the same branches. Wall guides are split by type into walls and separators,
 * collected per path, and deduplicated by endpoints before being written. The Gross/Net flag is
 * toggled from the context menu, saved and restored with the document, and picks which story
 * polygon becomes the surface.
 */
using EvnoLio;
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Polyline = Rhino.Geometry.Polyline;

namespace Zensavo.GrasshopperComponents;

public class StoryComponent : ZensavoDataPackageReciever
{
    /// <summary>
    /// These names are used both to register the outputs and to find their indices in
    /// SolveForPackageAndPath, so renaming one changes the label and the lookup together.
    /// </summary>
    private static readonly string storySurfaceName = "Stories";
    private static readonly string storyIdName = "Id";
    private static readonly string storyWallsName = "Walls";
    private static readonly string storyWallWidthName = "Wall Width";
    private static readonly string storySeparatorsName = "Separators";
    private static readonly string storyOuterWallWidthName = "Outer Wall Width";

    // DO NOT CHANGE UNLESS THE PATH CHANGES!!!!
    public static readonly string connectionPath = "outputs/stories";
    // DO NOT CHANGE UNLESS THE PATH CHANGES!!!!
    private static readonly string storyContainersPath = "inputs/story_containers";

    public override Guid ComponentGuid => new Guid("17f5b51e-c9f5-4a5d-81fe-b8560c1c6efa");
    protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.story.png");
    protected override string ComponentHelp =>
        "One branch per story, " + storyStructureDescription + ", holding a single item. " +
        "The Id output is what the upload components key on: Story Wall Upload, Window Upload " +
        "and Balcony Upload all take it as their Id input and match their other inputs against " +
        "these same branch paths. Outer Wall Width Upload does the same with its Story Id " +
        "input, so Id and Outer Wall Width can be edited and fed back to it as they are.<br/><br/>" +
        "Ids are prefixed with the variant id so a graph driving several variants at once cannot send one " +
        "variant's data to another. The upload components strip the prefix themselves, so pass the Id output " +
        "through unchanged." +
        "<br/><br/>" +
        "A story with no walls still gets its branches, so Walls, Wall Width and Separators keep the same " +
        "structure as Stories and Id. Wall Width is text rather than a number, written with a dot as the " +
        "decimal separator regardless of the Rhino locale. Outer Wall Width is the story's own outer wall width " +
        "in mm when it has one, otherwise the variant-wide width, 350 when unset." +
        "<br/><br/>" +
        "Right-click to switch between Gross and Net area; the component label shows which is active. If the outputs are empty, generate the variant in Zensavo first.";

    /// <summary>
    /// When false, VariantToDataTree uses each story's exterior polygon (Gross); when true it uses
    /// the interior polygon (Net); the value is stored under the "Nia" key in Write and Read.
    /// </summary>
    private bool nia = false;

    /// <summary>
    /// One line of a story's edge graph with the width taken from its guide type, carried together
    /// so deduplication can keep a line and its width paired.
    /// </summary>
    private class WallGuide
    {
        public Polyline Line;
        public double Width;
    }

    /// <summary>
    /// All six trees are filled in the same pass and at the same paths, so branch N of one output
    /// refers to the same story as branch N of the others.
    /// </summary>
    private class StoryDataTrees
    {
        public DataTree<object> Surface = new DataTree<object>();
        public DataTree<object> Id = new DataTree<object>();
        public DataTree<object> Walls = new DataTree<object>();
        public DataTree<object> WallWidth = new DataTree<object>();
        public DataTree<object> Separators = new DataTree<object>();
        public DataTree<object> OuterWallWidth = new DataTree<object>();
    }

    public StoryComponent()
        : base("Story", "Story", "The stories of every building in a variant, with their walls and separators", "Zensavo", ZensavoCategories.Hierarchy.ToString())
    {
        // The flag starts false, so a freshly placed component is labelled Gross until a saved
        // file or a click changes it.
        SetNiaGfaMessage();
    }

    public override bool AppendMenuItems(ToolStripDropDown menu)
    {
        Menu_AppendObjectNameEx(menu);
        Menu_AppendPreviewItem(menu);
        Menu_AppendEnableItem(menu);
        Menu_AppendBakeItem(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        Menu_AppendRuntimeMessages(menu);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        // Both items call NiaClicked, which toggles rather than sets, so choosing either entry
        // switches to the other mode.
        GH_DocumentObject.Menu_AppendItem(menu, "Gross", NiaClicked, true, nia == false);
        GH_DocumentObject.Menu_AppendItem(menu, "Net", NiaClicked, true, nia == true);
        GH_DocumentObject.Menu_AppendSeparator(menu);
        Menu_AppendObjectHelp(menu);
        return true;
    }

    private void SetNiaGfaMessage()
    {
        Message = (nia ? "Net" : "Gross");
        OnDisplayExpired(redraw: true);
    }

    /// <summary>
    /// The order is flip, relabel, then ExpireSolution(true), so the label updates and the outputs
    /// are rebuilt with the other polygon.
    /// </summary>
    private void NiaClicked(object sender, EventArgs e)
    {
        nia = !nia;
        SetNiaGfaMessage();

        ExpireSolution(recompute: true);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetBoolean("Nia", nia);

        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // If the key is absent the field keeps its current value, false on a new instance, and the
        // label is refreshed either way.
        reader.TryGetBoolean("Nia", ref nia);

        SetNiaGfaMessage();

        return GrasshopperHelper.ReadWithAddedParams(this, reader, r => base.Read(r));
    }

    /// <summary>
    /// The three variant data paths this component lists: stories, story containers, and the
    /// variant-wide outer wall widths that VariantToDataTree falls back on.
    /// </summary>
    public override List<string> VariantData => new List<string>() { connectionPath, storyContainersPath, ZensavoComponent.outerWallWidthsPath };

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter(storySurfaceName, "S", "Story floor surface, one per story " + storyStructureDescription, GH_ParamAccess.tree);
        pManager.AddTextParameter(storyIdName, "ID", "Zensavo id of the story, prefixed with the variant id. Feed to Story Wall Upload, Window Upload, Balcony Upload or Outer Wall Width Upload " + storyStructureDescription, GH_ParamAccess.tree);
        pManager.AddGeometryParameter(storyWallsName, "W", "Wall centerlines of the story " + storyStructureDescription, GH_ParamAccess.tree);
        pManager.AddTextParameter(storyWallWidthName, "WW", "Wall width in mm as text, one per wall, dot as decimal separator. Feed straight to Story Wall Upload", GH_ParamAccess.tree);
        pManager.AddGeometryParameter(storySeparatorsName, "SP", "Separator lines: walls with no thickness, used to divide space without building anything", GH_ParamAccess.tree);
        pManager.AddNumberParameter(storyOuterWallWidthName, "OWW", "Outer wall width in mm of the story, the variant-wide width when it has none of its own. Feed to Outer Wall Width Upload with Id " + storyStructureDescription, GH_ParamAccess.tree);
    }

    internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
    {
        // The incoming path's indices are combined with each story id to form output paths, so
        // stories from different packages land on different branches.
        var trees = VariantToDataTree(zensavoDataPackage.Variant.Id, zensavoDataPackage.VariantData, path.Indices);

        DA.SetDataTree(Params.IndexOfOutputParam(storySurfaceName), trees.Surface);
        DA.SetDataTree(Params.IndexOfOutputParam(storyIdName), trees.Id);
        DA.SetDataTree(Params.IndexOfOutputParam(storyWallsName), trees.Walls);
        DA.SetDataTree(Params.IndexOfOutputParam(storyWallWidthName), trees.WallWidth);
        DA.SetDataTree(Params.IndexOfOutputParam(storySeparatorsName), trees.Separators);
        DA.SetDataTree(Params.IndexOfOutputParam(storyOuterWallWidthName), trees.OuterWallWidth);
    }

    private StoryDataTrees VariantToDataTree(string variantId, Dictionary<string, VariantData> zensavoData, int[] indices)
    {
        var trees = new StoryDataTrees();

        // A null result means the variant has nothing at connectionPath; the warning is raised and
        // the empty trees are returned, which clears every output.
        var stories = GrasshopperHelper.GetVariantValue<List<Story>>(zensavoData, connectionPath);
        if (stories == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No " + connectionPath + " in this variant, nothing to show. Generate the variant in Zensavo first.");
            return trees;
        }

        // Read once and passed unchanged to OuterWallWidthFor for every story, together with the
        // variant-wide fallback.
        var storyContainers = GrasshopperHelper.GetVariantValue<StoryContainers>(zensavoData, storyContainersPath);

        // Variant-wide outer wall width, 350 when unset. Only stories without a width of their own fall back to it.
        double variantOuterWallWidth = zensavoData.TryGetValue(ZensavoComponent.outerWallWidthsPath, out var outerWallWidth) && outerWallWidth?.Value is double w ? w : 350.0;

        // Keyed by branch path: if two stories produce the same path, their guides share one list
        // and are deduplicated together.
        var wallGuides = new Dictionary<GH_Path, List<WallGuide>>();
        var separators = new Dictionary<GH_Path, List<WallGuide>>();

        // Every story gets its branches and id, so walls, width and separators line up with stories and id.
        foreach (var story in stories)
        {
            var pathIndices = GrasshopperHelper.GetPathFromId(story.Id, indices);
            // The nia flag chooses the polygon: exterior for Gross, interior for Net.
            var surface = (nia ? story.InteriorPolygon : story.ExteriorPolygon) as Polygon;

            trees.Surface.Add(RhinoHelper.PolygonToPlanarBrepWithHoles(surface), pathIndices);
            // Variant id prefixed so a graph driving several variants at once cannot send one variant's
            // data to another. The upload components strip the prefix themselves.
            trees.Id.Add(variantId + "_" + story.Id, pathIndices);
            // Uses the story's own width from the containers when present, otherwise
            // variantOuterWallWidth, so the value can be fed back to Outer Wall Width Upload
            // unchanged.
            trees.OuterWallWidth.Add(StoryContainers.OuterWallWidthFor(storyContainers, story, variantOuterWallWidth), pathIndices);

            // The lists are created before the WallGuides null check, so a story with no guides
            // still reaches the EnsurePath calls below and gets empty branches.
            if (!wallGuides.ContainsKey(pathIndices)) wallGuides.Add(pathIndices, new List<WallGuide>());
            if (!separators.ContainsKey(pathIndices)) separators.Add(pathIndices, new List<WallGuide>());

            if (story.WallGuides == null)
                continue;

            // "none" is what the upload side writes for a separator
            wallGuides[pathIndices].AddRange(ZensavoEdgeGraphToRhino(story.WallGuides, "simple"));
            separators[pathIndices].AddRange(ZensavoEdgeGraphToRhino(story.WallGuides, "none"));
        }

        // Deduplication runs per path after all stories are gathered, so a wall listed twice at
        // one path appears once; the width is not compared, so the first occurrence's width is
        // kept.
        wallGuides = RemoveDuplicateGeometry(wallGuides);
        separators = RemoveDuplicateGeometry(separators);

        foreach (var wallGuideList in wallGuides)
        {
            // EnsurePath creates the branch even when the list is empty, which keeps Walls and
            // Wall Width aligned with Stories and Id.
            trees.Walls.EnsurePath(wallGuideList.Key);
            trees.WallWidth.EnsurePath(wallGuideList.Key);
            foreach (var wallGuide in wallGuideList.Value)
            {
                trees.Walls.Add(wallGuide.Line, wallGuideList.Key);
                // Invariant culture always writes a dot, so a width of 200.5 becomes "200.5" even
                // on a locale that would write "200,5", matching the parser in Story Wall Upload.
                trees.WallWidth.Add(wallGuide.Width.ToString(System.Globalization.CultureInfo.InvariantCulture), wallGuideList.Key);
            }
        }

        foreach (var separatorList in separators)
        {
            trees.Separators.EnsurePath(separatorList.Key);
            foreach (var separator in separatorList.Value)
                trees.Separators.Add(separator.Line, separatorList.Key);
        }

        return trees;
    }

    /// <summary>
    /// Builds a new dictionary with the same keys and a fresh hash set per key, so equal lines at
    /// different paths are both kept; within a key the first guide with a given hash wins and the
    /// order is preserved.
    /// </summary>
    private Dictionary<GH_Path, List<WallGuide>> RemoveDuplicateGeometry(Dictionary<GH_Path, List<WallGuide>> geometryLists)
    {
        var uniqueGeometryLists = new Dictionary<GH_Path, List<WallGuide>>();

        foreach (var key in geometryLists.Keys)
        {
            var hashes = new HashSet<int>();
            uniqueGeometryLists.Add(key, new List<WallGuide>());
            foreach (var wallGuide in geometryLists[key])
            {
                if (hashes.Add(HashPolyline(wallGuide.Line)))
                    uniqueGeometryLists[key].Add(wallGuide);
            }
        }

        return uniqueGeometryLists;
    }

    /// <summary>
    /// Creates a unique hash code for a polyline
    /// </summary>
    /// <param name="polyline">The polyline to hash</param>
    /// <returns></returns>
    private int HashPolyline(Polyline polyline)
    {
        // Extract the XYZ values from the polyline
        var segments = polyline.GetSegments();
        // The 1st point is always the smallest
        var smallestPoint = new Point3d(segments[0].From.X, segments[0].From.Y, segments[0].From.Z);
        // The 2nd point is always the largest
        var largestPoint = new Point3d(segments[0].To.X, segments[0].To.Y, segments[0].To.Z);
        // Check if the order was incorrect and change it if needed
        if (segments[0].From < segments[0].To)
        {
            // After this swap the endpoint pair is always in the same order, so a line drawn
            // either way hashes alike: From (0,0,0) To (1,0,0) swaps to (1,0,0),(0,0,0), and From
            // (1,0,0) To (0,0,0) already gives (1,0,0),(0,0,0); only the first segment is
            // considered.
            smallestPoint = new Point3d(segments[0].To.X, segments[0].To.Y, segments[0].To.Z);
            largestPoint = new Point3d(segments[0].From.X, segments[0].From.Y, segments[0].From.Z);
        }
        // create the hash
        return HashCode.Combine(
            Round(smallestPoint.X), Round(smallestPoint.Y), Round(smallestPoint.Z),
            Round(largestPoint.X), Round(largestPoint.Y), Round(largestPoint.Z));
    }

    /// <summary>
    /// Rounding every coordinate to 7 decimals before hashing lets 1.00000000001 and 1.0 produce
    /// the same hash.
    /// </summary>
    private double Round(double value)
    {
        // Round the value to avoid floating-point discrepancies
        return Math.Round(value, 7);
    }

    /// <summary>
    /// Each row of the edges matrix holds two vertex indices, and each vertex is an x,y,z array;
    /// the guide metadata for row i is looked up under the string form of i.
    /// </summary>
    private List<WallGuide> ZensavoEdgeGraphToRhino(WallGuides wallGuides, string geometryType)
    {
        var vertices = wallGuides.EdgeGraph.Vertices;
        var edges = wallGuides.EdgeGraph.Edges;
        var lines = new List<WallGuide>();

        for (int i = 0, edgeCount = edges.GetLength(0); i < edgeCount; i++)
        {
            int v1 = edges[i, 0], v2 = edges[i, 1];

            // The Guides entries are keyed by the edge's row index as text, so edge 3 reads
            // Guides["3"].
            var wallGuideType = wallGuides.Guides[i.ToString()].Type;
            var wallGuideSource = wallGuides.Guides[i.ToString()].Source;

            // Both the type ("simple" for walls, "none" for separators) and the "story-plan"
            // source must match, so guides from any other source are left out of both outputs.
            if (wallGuideType.Type == geometryType && wallGuideSource == "story-plan")
            {
                var from = new Point3d(vertices[v1][0], vertices[v1][1], vertices[v1][2]);
                var to = new Point3d(vertices[v2][0], vertices[v2][1], vertices[v2][2]);
                lines.Add(new WallGuide
                {
                    Line = new Polyline(new[] { from, to }),
                    Width = wallGuideType.Width,
                });
            }
        }

        return lines;
    }
}
